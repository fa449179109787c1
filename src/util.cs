/*
 * Wraps the CT-e web service calls and the file handling around them, for use from COM. Each CTe*
 * method reads its settings from the cte registry key under HKCU. It then builds a SOAP proxy with
 * a client certificate found by serial number and a web proxy from cte\proxy, sends an XML message
 * and returns short text taken from the reply. Most of them also write the reply under
 * PathPrincipal\cte\retornos. Replies are read with a regex tag extractor, not an XML parser.
 * CTeConsulta writes the -sit.xml file before DistribuicaoCTe reads it to build the cteProc file,
 * and ValidarXML shares a static flag with its validation callback.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.Xml;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using x509cert;

namespace xCTe
{
	/// <summary>
	/// Exposed to COM under the ProgId xCTe.util with an AutoDual class interface, so public
	/// instance methods are callable from COM clients.
	/// </summary>
	[ComVisible(true)]
	[ProgId("xCTe.util")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class util : Iutil
	{
		/// <summary>
		/// Result flag for ValidarXML: set to true before a validation run and cleared by
		/// reader_ValidationEventHandler on any schema error. Because it is static, all instances
		/// and concurrent runs share it.
		/// </summary>
		public static bool ret;

		/// <summary>
		/// Maps a two-letter state abbreviation to its numeric code by exact, case-sensitive
		/// comparison. For example "SP" returns 35, while "sp", "" or an unlisted value falls
		/// through to 0.
		/// </summary>
		public static int CodUFIBGE(string UF)
		{
			if (UF == "RO")
				return 11;
			if (UF == "AC")
				return 12;
			if (UF == "AM")
				return 13;
			if (UF == "RR")
				return 14;
			if (UF == "PA")
				return 15;
			if (UF == "AP")
				return 16;
			if (UF == "TO")
				return 17;
			if (UF == "MA")
				return 21;
			if (UF == "PI")
				return 22;
			if (UF == "CE")
				return 23;
			if (UF == "RN")
				return 24;
			if (UF == "PB")
				return 25;
			if (UF == "PE")
				return 26;
			if (UF == "AL")
				return 27;
			if (UF == "SE")
				return 28;
			if (UF == "BA")
				return 29;
			if (UF == "MG")
				return 31;
			if (UF == "ES")
				return 32;
			if (UF == "RJ")
				return 33;
			if (UF == "SP")
				return 35;
			if (UF == "PR")
				return 41;
			if (UF == "SC")
				return 42;
			if (UF == "RS")
				return 43;
			if (UF == "MS")
				return 50;
			if (UF == "MT")
				return 51;
			if (UF == "GO")
				return 52;
			if (UF == "DF")
				return 53;
			return 0;
		}

		[ComVisible(true)]
		public bool EnviaEmail(string emailDest, string assunto, string msg, string pathFile)
		{
			// Opened read-only before the try. Every setting below (server, SSL, login, port,
			// display name) comes from this key.
			Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte\\eMail", false);

			try
			{
				//Configurando Servidor
				SmtpClient smtp = new SmtpClient(regkey.GetValue("ServidorSMTP").ToString());
				// SSL is enabled only when the stored value is exactly "1"; any other value leaves
				// it off.
				smtp.EnableSsl = regkey.GetValue("SSL").ToString() == "1" ? true : false;
				// The same stored address serves as the SMTP login, the Sender, the From address
				// and the read-receipt target.
				smtp.Credentials = new NetworkCredential(regkey.GetValue("eMail").ToString(), regkey.GetValue("Senha").ToString());
				// A non-numeric Porta value throws here; the catch reports it and the method
				// returns false.
				smtp.Port = Convert.ToInt32(regkey.GetValue("Porta").ToString());

				//Configurando mensagem
				MailMessage mail = new MailMessage();
				mail.Sender = new MailAddress(regkey.GetValue("eMail").ToString(), regkey.GetValue("NomeExibicao").ToString());
				mail.From = new MailAddress(regkey.GetValue("eMail").ToString(), regkey.GetValue("NomeExibicao").ToString());
				// The recipient's address is also used as its display name. Only one recipient is
				// added, so emailDest must hold a single address.
				mail.To.Add(new MailAddress(emailDest, emailDest));
				// Asks the receiving client to send a read receipt back to the configured address.
				mail.Headers.Add("Disposition-Notification-To", "<" + regkey.GetValue("eMail").ToString() + ">");
				mail.Subject = assunto;
				mail.Body = msg;
				// The body is always sent as HTML, so msg is expected to be HTML or plain text
				// that survives HTML rendering.
				mail.IsBodyHtml = true;
				mail.Priority = MailPriority.Normal;

				//Adiciona Anexo
				string[] arqAnexo = pathFile.Split(';');

				// pathFile is split on ';'. For "a.xml;;b.pdf" this yields three entries, and the
				// empty middle one is skipped by the check below.
				for (int i = 0; i < arqAnexo.Length; i++)
				{
					if ((pathFile != string.Empty) && (pathFile != null))
					{
						if (arqAnexo[i] != string.Empty)
						{
							// A missing attachment only raises a message box; the mail is still
							// sent with whatever files were found.
							if (!File.Exists(arqAnexo[i]))
								MessageBox.Show("Anexo não encontrado!\r\n" + arqAnexo[i]);
							else
							{
								// Attachment opens the file; the using on mail.Attachments below
								// disposes these streams after sending.
								Attachment anexo = new Attachment(arqAnexo[i]);
								mail.Attachments.Add(anexo);
							}
						}
					}
				}

				//Envia Mensagem
				using (mail)
				using (mail.Attachments)
					smtp.Send(mail);

				// true means only that SmtpClient.Send returned without an exception.
				return true;

			}
			catch (Exception ex)
			{
				// Every failure, from registry reads to sending, ends here as a message box and a
				// false result.
				MessageBox.Show(ex.Message + "\r\n" + ex.InnerException);
				return false;
			}
			finally
			{
				// Closes the registry key on both success and failure.
				regkey.Close();
			}
		}

		/// <summary>
		/// Pulls the text of the first &lt;tag&gt;...&lt;/tag&gt; match out of an XML string. The
		/// tag is inserted into the pattern unescaped, and '.' does not cross line breaks. Only the
		/// exact closing tag and an attribute-free opening tag are removed. So for tag cStat,
		/// "&lt;a&gt;&lt;cStat&gt;101&lt;/cStat&gt;&lt;/a&gt;" gives "101", but "&lt;xMotivo
		/// xmlns=\"x\"&gt;ok&lt;/xMotivo&gt;" gives "&lt;xMotivo xmlns=\"x\"&gt;ok". That leftover
		/// is why callers strip the namespaced opening tag themselves. No match returns an empty
		/// string.
		/// </summary>
		private string RetornaValorTag(string xml, string tag)
		{
			Regex rx = new Regex(@"<" + tag + @"\b[^>]*>(.*?)</" + tag + ">");
			Match mx = rx.Match(xml);

			return mx.Value.Replace("</" + tag + ">", string.Empty).Replace("<" + tag + ">", string.Empty).Trim();
		}

		/// <summary>
		/// Builds the WebProxy for the service calls from HKCU\cte\proxy. An address and
		/// credentials are set only when host/port, user and password are all non-empty; otherwise
		/// an empty WebProxy is returned. With trace set, the values read are shown in a message
		/// box.
		/// </summary>
		private WebProxy proxy(bool trace)
		{
			WebProxy webProxy = new WebProxy();

			try
			{
				// A missing key or value makes the reads below throw. The catch shows a message
				// and the default WebProxy is still returned.
				Microsoft.Win32.RegistryKey chaveProxy = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte\\proxy");
				string uri = "http://" + chaveProxy.GetValue("Host").ToString() + ":" + chaveProxy.GetValue("Porta").ToString();
				string usuario = chaveProxy.GetValue("Usuario").ToString();
				string senha = chaveProxy.GetValue("Senha").ToString();

				chaveProxy.Close();
				if (((uri != string.Empty) && (usuario != string.Empty)) && (senha != string.Empty))
				{
					if (trace)
						MessageBox.Show("uri: " + uri + "\r\nUsuario: " + usuario + "\r\nSenha: " + senha, "Proxy", MessageBoxButtons.OK, MessageBoxIcon.Information);

					Uri myUri = new Uri(uri);
					NetworkCredential myNetworkCredential = new NetworkCredential(usuario, senha);
					webProxy.Address = myUri;
					webProxy.Credentials = myNetworkCredential;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Não foi possivel carregar dados do registro, " + ex.Message);
			}

			return webProxy;
		}

		/// <summary>
		/// Queries the processing result for receipt nRec. It saves the raw reply to
		/// &lt;nRec&gt;-pro-rec.xml and a readable summary to temp.txt, and returns that summary:
		/// one xMotivo line, each followed by the next chCTe line. If no xMotivo is found, the
		/// reply's InnerText is returned instead. The header state code comes from the registry
		/// UnidadeFederada value, not from the cUF parameter.
		/// </summary>
		public string CTeRetRecepcao(string tbAmb, string noSerieCert, string hostWS, string nRec, bool trace, string cUF)
		{
			Certificado certificado = new Certificado();
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", false);

			sefazCTeRetRecepcao.CteRetRecepcao serRetRecepcao = new sefazCTeRetRecepcao.CteRetRecepcao();

			sefazCTeRetRecepcao.cteCabecMsg cabecMsgRet = new sefazCTeRetRecepcao.cteCabecMsg();

			// Registry value names are case-insensitive on Windows, so "verProc" here and
			// "VerProc" in other methods read the same value.
			cabecMsgRet.cUF = CodUFIBGE(chaveCTe.GetValue("UnidadeFederada").ToString()).ToString();
			cabecMsgRet.versaoDados = chaveCTe.GetValue("verProc").ToString();

			serRetRecepcao.Url = hostWS;
			serRetRecepcao.cteCabecMsgValue = cabecMsgRet;
			serRetRecepcao.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			serRetRecepcao.Proxy = proxy(false);

			// The request is assembled as a string and parsed into an XmlDocument, so a malformed
			// tbAmb or nRec throws at LoadXml before anything is sent.
			string xmlRet = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
								"<consReciCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"" + cabecMsgRet.versaoDados + "\">" +
									" <tpAmb>" + tbAmb + "</tpAmb>" +
									"<nRec>" + nRec + "</nRec>" +
								"</consReciCTe>";

			XmlDocument reciboDoc = new XmlDocument();
			reciboDoc.LoadXml(xmlRet);

			if (trace)
				MessageBox.Show(xmlRet, "Envio de Msg - CTeRetRecepcao - " + cabecMsgRet.versaoDados);

			// The service call is outside any try, so a network or SOAP fault propagates to the
			// caller. No files are written in that case.
			XmlNode retRecibo = serRetRecepcao.cteRetRecepcao(reciboDoc.DocumentElement);
			serRetRecepcao.Dispose();
			string stringRet = retRecibo.InnerXml;

			if (trace)
				MessageBox.Show(retRecibo.InnerXml, "Retorno de Msg - CTeRetRecepcao");

			//Grava arquivo de retorno
			try
			{
				if (trace)
					MessageBox.Show("Gravar arquivo de retorno.\r\n" +
						chaveCTe.GetValue("PathPrincipal").ToString() + "\\cte\\retornos\\" + nRec +
						"-pro-rec.xml");

				//Texto do protocolo de retorno
				StreamWriter txtprotocolorecebimento = new StreamWriter(chaveCTe.GetValue("PathPrincipal").ToString()
					+ "\\cte\\retornos\\" + nRec + "-pro-rec.xml");

				// The reply's inner XML is wrapped in a <cteProc> element, with no namespace or
				// XML declaration.
				txtprotocolorecebimento.WriteLine("<cteProc>" + retRecibo.InnerXml + "</cteProc>");

				txtprotocolorecebimento.Close();
			}
			catch (Exception ePTxt)
			{

				MessageBox.Show("falha na tentativa de gravação do resultado da transação." + "\r\n" +
					chaveCTe.GetValue("PathPrincipal").ToString() + "\\cte\\retornos\\" + nRec +
					"-pro-rec.xml" + "\r\n" + ePTxt.Message);

			}

			//Montando o retorno
			string retorno = string.Empty;
			// Walks the reply one xMotivo at a time. Each pass takes the first xMotivo value, cuts
			// the string just after its closing tag ("</xMotivo>" is 10 characters, hence +10),
			// and then takes the first chCTe in what remains. With two protocol entries, this
			// gives "motivo1, chave1, motivo2, chave2" on separate lines. The first, batch-level
			// xMotivo is paired with the first entry's key.
			while (stringRet.IndexOf("</xMotivo>") > 0)
			{
				retorno += RetornaValorTag(stringRet, "xMotivo") + "\r\n";
				//Atualiza a string de retorno para captura da proxima tag
				stringRet = stringRet.Substring(stringRet.IndexOf("</xMotivo>") + 10,
					(stringRet.Length - (stringRet.IndexOf("</xMotivo>") + 10)));

				retorno += RetornaValorTag(stringRet, "chCTe") + "\r\n";
			}

			// RetornaValorTag leaves namespaced opening tags in place, so they are stripped from
			// the gathered summary here.
			retorno = retorno.Replace("<nRec xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty).
				Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty);

			//Texto do protocolo
			try
			{
				// temp.txt is overwritten on each call and holds the same text this method
				// returns.
				StreamWriter txtprotocolo = new StreamWriter(chaveCTe.GetValue("PathPrincipal").ToString() +
					"\\cte\\retornos\\temp.txt");

				txtprotocolo.WriteLine(retorno == string.Empty ? retRecibo.InnerText : retorno);

				txtprotocolo.Close();
			}
			catch (Exception ePTxt)
			{

				MessageBox.Show("falha na tentativa de gravação do arquivo TEMP." + "\r\n" +
					chaveCTe.GetValue("PathPrincipal").ToString() + "\\cte\\retornos\\temp.txt" + "\r\n" + ePTxt.Message);

			}

			chaveCTe.Close();
			return retorno == string.Empty ? retRecibo.InnerText : retorno;
		}

		/// <summary>
		/// Sends a prepared inutilização XML file as-is and returns the reply's InnerText. Nothing
		/// is written to disk. The header uses the cUF parameter directly.
		/// </summary>
		public string CTeInutilizacao(string noSerieCert, string hostWS, string pathXML, bool trace, string cUF)
		{
			Certificado certificado = new Certificado();
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);

			sefazCTeInutilizacao.CteInutilizacao wsProxy = new sefazCTeInutilizacao.CteInutilizacao();
			sefazCTeInutilizacao.cteCabecMsg cabecMsg = new sefazCTeInutilizacao.cteCabecMsg();

			cabecMsg.cUF = cUF;
			cabecMsg.versaoDados = chaveCTe.GetValue("VerProc").ToString();

			wsProxy.Url = hostWS;
			wsProxy.cteCabecMsgValue = cabecMsg;
			wsProxy.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			wsProxy.Proxy = proxy(false);

			string saida = string.Empty;

			StreamReader objReader = new StreamReader(pathXML);

			// Lines are joined with no separator. Content that relies on line breaks, such as text
			// inside a value, loses them before parsing.
			while (objReader.Peek() >= 0)
				saida += objReader.ReadLine();

			objReader.Close();

			if (trace)
				MessageBox.Show(saida, "Envio de Msg - CTeInutilizacao");

			XmlDocument inutilizacaoDoc = new XmlDocument();
			inutilizacaoDoc.LoadXml(saida);

			XmlNode retInutilizacao = wsProxy.cteInutilizacaoCT(inutilizacaoDoc.DocumentElement);

			if (trace)
				MessageBox.Show(retInutilizacao.InnerXml, "Retorno de Msg - CTeInutilizacao");

			wsProxy.Dispose();
			return retInutilizacao.InnerText;
		}

		/// <summary>
		/// Sends a prepared cancellation XML file and saves the full reply element to
		/// &lt;chCTe&gt;-can.xml. When the reply's cStat is 101, it also builds a procCancCTe file
		/// that joins the request and the reply. Returns the reply's InnerText in every case.
		/// </summary>
		public string CTeCancelamento(string tpAmb, string noSerieCert, string hostWS, string pathXML, string chCTe,
			bool trace, string cUF)
		{
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", false);

			Certificado certificado = new Certificado();

			sefazCTeCancelamento.CteCancelamento WSProxy = new sefazCTeCancelamento.CteCancelamento();
			sefazCTeCancelamento.cteCabecMsg cabecMsg = new sefazCTeCancelamento.cteCabecMsg();

			cabecMsg.cUF = cUF;
			cabecMsg.versaoDados = chaveCTe.GetValue("verProc").ToString();

			WSProxy.Url = hostWS;
			WSProxy.cteCabecMsgValue = cabecMsg;
			WSProxy.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			WSProxy.Proxy = proxy(false);

			StreamReader objReader = new StreamReader(pathXML);
			string saida = string.Empty;
			while (objReader.Peek() >= 0)
				saida += objReader.ReadLine();

			objReader.Close();

			if (trace)
				MessageBox.Show(saida, "Envio de Msg - CTeCancelamento");

			XmlDocument cancelDoc = new XmlDocument();
			cancelDoc.LoadXml(saida);

			XmlNode retCancel = WSProxy.cteCancelamentoCT(cancelDoc.DocumentElement);
			WSProxy.Dispose();

			if (trace)
				MessageBox.Show(retCancel.InnerXml, "Retorno de Msg - CTeCancelamento");

			//Grava o arquivo de cancelamento
			StreamWriter objCTe = new StreamWriter(chaveCTe.GetValue("PathPrincipal").ToString() +
				"\\cte\\retornos\\" + chCTe + "-can.xml");

			objCTe.WriteLine(retCancel.OuterXml);
			objCTe.Close();

			// The comparison is against the raw extractor result. A cStat opening tag with an
			// xmlns attribute would still carry that tag and not equal "101".
			if (RetornaValorTag(retCancel.InnerXml, "cStat") == "101")
			{
				try
				{
					//CONTROLE DE ARQUIVOS - RETORNO DE CANCELAMENTO APROVADO (101)
					//
					//Inicializa a stringbuilder 
					StringBuilder strbConstrucaoRetCTe = new StringBuilder();
					strbConstrucaoRetCTe.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

					//Monta o texto com a tag do arquivo de distribuicao
					strbConstrucaoRetCTe.Append("<procCancCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"" +
						chaveCTe.GetValue("verProc") +
						"\">");

					StreamReader objReaderCTe = new StreamReader(pathXML);
					try
					{
						while (!objReaderCTe.EndOfStream)
						{
							// Every line of the request file loses its first 38 characters before
							// being appended. A line shorter than that makes Remove throw, and the
							// outer catch reports it.
							strbConstrucaoRetCTe.Append(objReaderCTe.ReadLine().Remove(0, 38));
						}
					}
					finally
					{
						objReaderCTe.Close();
					}

					strbConstrucaoRetCTe.Append("<retCancCTe  versao=\"" + chaveCTe.GetValue("verProc") + "\">");

					strbConstrucaoRetCTe.Append(retCancel.InnerXml);

					strbConstrucaoRetCTe.Append("</retCancCTe>");

					strbConstrucaoRetCTe.Append("</procCancCTe>");

					try
					{
						// The subfolder is "20" plus characters 2 to 5 of the key. A key starting
						// "351203" gives folder "201203", which is created if absent.
						string pathCanc = chaveCTe.GetValue("PathPrincipal").ToString() + "\\cte\\arquivos\\procCTe\\20" + chCTe.Substring(2, 4) + "\\";

						if (!Directory.Exists(pathCanc))
							Directory.CreateDirectory(pathCanc);

						// The file name uses the chCTe read from the request file, not the chCTe
						// parameter. The parameter only names the folder and the -can.xml file.
						objCTe = new StreamWriter(pathCanc + RetornaValorTag(saida, "chCTe") + "-procCancCTe.xml");

						objCTe.Write(strbConstrucaoRetCTe.ToString());
					}
					catch (Exception ex)
					{
						MessageBox.Show("Erro ao carregar dados do Registro.\n" + ex.Message);
					}
					finally
					{
						objCTe.Close();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}

			chaveCTe.Close();

			return retCancel.InnerText;
		}

		/// <summary>
		/// Queries the current state of one key and stores the reply, wrapped in retConsSitCTe, as
		/// &lt;chCTe&gt;-sit.xml. It returns "xMotivo dhRecbto#nProt". When cStat is 100, it also
		/// calls DistribuicaoCTe, which reads the -sit.xml file, so that file must be written
		/// first.
		/// </summary>
		public string CTeConsulta(string tpAmb, string noSerieCert, string hostWS, string chCTe, bool trace, string cUF)
		{
			Certificado certificado = new Certificado();
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);

			sefazCTeConsulta.CteConsulta wsProxy = new sefazCTeConsulta.CteConsulta();
			sefazCTeConsulta.cteCabecMsg cabecMsg = new sefazCTeConsulta.cteCabecMsg();

			cabecMsg.cUF = cUF;
			cabecMsg.versaoDados = chaveCTe.GetValue("VerProc").ToString();

			wsProxy.Url = hostWS;
			wsProxy.cteCabecMsgValue = cabecMsg;
			wsProxy.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			wsProxy.Proxy = proxy(false);

			string strXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
								"<consSitCTe xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"" +
								cabecMsg.versaoDados + "\">" +
									"<tpAmb>" + tpAmb + "</tpAmb>" +
									"<xServ>CONSULTAR</xServ>"+
									"<chCTe>" + chCTe + "</chCTe>" +
								"</consSitCTe>";

			if (trace)
				MessageBox.Show(strXML, "Envio de Msg - CTeConsulta");

			XmlDocument sitDoc = new XmlDocument();
			sitDoc.LoadXml(strXML);

			XmlNode retSit = wsProxy.cteConsultaCT(sitDoc.DocumentElement);
			wsProxy.Dispose();

			if (trace)
				MessageBox.Show(retSit.InnerXml, "Retorno de Msg - CTeConsulta");

			//Grava o arquivo com o retorno da situação.
			StreamWriter objCTe = new StreamWriter((chaveCTe.GetValue("PathPrincipal").ToString() == string.Empty ?
				Application.StartupPath : chaveCTe.GetValue("PathPrincipal").ToString()) + "\\cte\\retornos\\" +
				chCTe + "-sit.xml");

			string xmlSituacao = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
			xmlSituacao += "<retConsSitCTe versao=\"" + cabecMsg.versaoDados.Trim() +
				"\" xmlns=\"http://www.portalfiscal.inf.br/cte\" xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">";
			xmlSituacao += retSit.InnerXml + "</retConsSitCTe>";

			objCTe.Write(xmlSituacao);
			objCTe.Close();

			chaveCTe.Close();
			string retorno = retSit.InnerXml;
			// Example: a reply with xMotivo "ok", dhRecbto "2020-01-01T10:00:00" and nProt "123"
			// yields "ok 2020-01-01T10:00:00#123". The Replace only removes a namespaced xMotivo
			// opening tag.
			retorno = (RetornaValorTag(retorno, "xMotivo") + " " + RetornaValorTag(retorno, "dhRecbto")).Trim().Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty) + "#" + RetornaValorTag(retorno, "nProt").Trim().Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty);
			string codRetorno = RetornaValorTag(retSit.InnerXml, "cStat").Replace("<cStat xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty);

			string dist = string.Empty;
			// A failure while building the distribution file is shown to the user and does not
			// change the returned text.
			if (codRetorno == "100")
			{
				try
				{
					//Monta o arquivo de distribuição juntando o xml com as tags de protocolo.
					dist = DistribuicaoCTe(chCTe);
				}
				catch (Exception eDist)
				{
					MessageBox.Show(eDist.Message, "NfeConsulta2/Distribuicao - ");
				}
			}
			return retorno == string.Empty ? retSit.InnerText : retorno;
		}

		/// <summary>
		/// Sends a status request and returns the xMotivo text, or the reply's InnerText when none
		/// is found. The header state code comes from the registry, not the cUF parameter.
		/// </summary>
		public string CTeStatusServico(string cUF, string tpAmb, string noSerieCert, string hostWS, bool trace)
		{
			Certificado certificado = new Certificado();
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);

			xCTe.sefazCTeStatusServico.CteStatusServico wsProxy = new xCTe.sefazCTeStatusServico.CteStatusServico();
			xCTe.sefazCTeStatusServico.cteCabecMsg cabecMsg = new xCTe.sefazCTeStatusServico.cteCabecMsg();

			cabecMsg.cUF = CodUFIBGE(chaveCTe.GetValue("UnidadeFederada").ToString()).ToString();
			cabecMsg.versaoDados = chaveCTe.GetValue("VerProc").ToString();

			wsProxy.Url = hostWS;
			wsProxy.cteCabecMsgValue = cabecMsg;
			wsProxy.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			wsProxy.Proxy = proxy(false);

			string strXML = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
								"<consStatServCte xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"" + cabecMsg.versaoDados + "\">" +
									"<tpAmb>" + tpAmb + "</tpAmb>" +
									"<xServ>STATUS</xServ>" +
								"</consStatServCte>";


			XmlDocument docStatus = new XmlDocument();
			docStatus.LoadXml(strXML);

			if (trace)
				MessageBox.Show(docStatus.DocumentElement.InnerXml, "Envio de Msg - CteStatusServico");

			XmlNode retStatus = wsProxy.cteStatusServicoCT(docStatus.DocumentElement);
			wsProxy.Dispose();

			if (trace)
				MessageBox.Show(retStatus.InnerXml, "Retorno de Msg - CteStatusServico");

			string retorno = retStatus.InnerXml;

			//Pegando o xMotivo de retorno
			retorno = RetornaValorTag(retorno, "xMotivo").Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty);

			chaveCTe.Close();
			//Retornando o status do serviço
			return retorno == string.Empty ? retStatus.InnerText : retorno;
		}

		/// <summary>
		/// Sends a batch file and saves the reply to &lt;nRec&gt;-rec.xml. If the reply contains
		/// "sucesso", the batch file is moved into lotes\transmitidos with the receipt number in
		/// its name. Returns "xMotivo#nRec".
		/// </summary>
		public string CTeRecepcao(string noSerieCert, string hostWS, string pathLoteXML, bool trace, string cUF)
		{
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);
			Certificado certificado = new Certificado();

			sefazCTeRecepcao.CteRecepcao wsProxy = new sefazCTeRecepcao.CteRecepcao();
			sefazCTeRecepcao.cteCabecMsg cabecMsg = new sefazCTeRecepcao.cteCabecMsg();

			cabecMsg.cUF = cUF;
			cabecMsg.versaoDados = chaveCTe.GetValue("VerProc").ToString();

			wsProxy.Url = hostWS;
			wsProxy.cteCabecMsgValue = cabecMsg;
			wsProxy.ClientCertificates.Add(certificado.BuscaNroSerie(noSerieCert));
			wsProxy.Proxy = proxy(false);

			XmlDocument doc = new XmlDocument();
			doc.Load(pathLoteXML);

			if (trace)
				MessageBox.Show(doc.DocumentElement.InnerXml, "Envio de Msg - CTeRecepcao");

			XmlNode retorno = wsProxy.cteRecepcaoLote(doc.DocumentElement);
			wsProxy.Dispose();

			string xmlRetorno = retorno.InnerXml;
			wsProxy.Dispose();

			if (trace)
				MessageBox.Show(xmlRetorno, "Retorno de Msg - CTeRecepcao");

			// The receipt number goes into the file name. A reply without nRec produces "-rec.xml"
			// with an empty prefix.
			StreamWriter txtprotocolorecebimento = new StreamWriter((chaveCTe.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : chaveCTe.GetValue("PathPrincipal").ToString()) + "\\cte\\retornos\\" + RetornaValorTag(xmlRetorno, "nRec") + "-rec.xml");

			txtprotocolorecebimento.WriteLine("<retEnviCTe versao=\"" + cabecMsg.versaoDados + "\">" + xmlRetorno +
				"</retEnviCTe>");

			txtprotocolorecebimento.Close();

			// Movendo o arquivo para a pasta transmitido e acrescentando o número do recibo no
			// nome do arquivo ara facilitar nas consultas futuras.
			if (xmlRetorno.IndexOf("sucesso") > 0)
			{
				// Takes the first 20 characters of the file name.
				// "C:\\l\\00000000000000000001-lote.xml" gives "00000000000000000001", and a
				// shorter name makes Substring throw.
				string idLote = pathLoteXML.Substring(pathLoteXML.LastIndexOf("\\") + 1, 20);
				File.Move(pathLoteXML, (chaveCTe.GetValue("PathPrincipal").ToString() == string.Empty ?
					Application.StartupPath : chaveCTe.GetValue("PathPrincipal").ToString()) +
					"\\cte\\lotes\\transmitidos\\" + idLote + "-nRec" + RetornaValorTag(xmlRetorno, "nRec") + ".xml");
			}

			chaveCTe.Close();

			// Pegando o valor das tag xml
			xmlRetorno = RetornaValorTag(xmlRetorno, "xMotivo") + "#" + RetornaValorTag(xmlRetorno, "nRec");
			// retirando o namespace
			xmlRetorno = xmlRetorno.Replace("<xMotivo xmlns=\"http://www.portalfiscal.inf.br/cte\">", string.Empty);

			return xmlRetorno == string.Empty ? retorno.InnerText : xmlRetorno;
		}

    /// <summary>
    /// Signs the XML file with the certificate found by serial number. On success (resultado 0),
    /// the signed text goes to assinado\&lt;name&gt;-assinado.xml next to the source, and the
    /// source is moved to gerados\&lt;name&gt;.xml. Existing targets are deleted first, so both
    /// moves can be repeated. The signer's message is returned whether signing succeeds or not.
    /// </summary>
    public string AssinarXML(string pathArquivo, string noSerieCert, string tagUri)
    {
      if (!File.Exists(pathArquivo))
        return "Arquivo inexistente!\r\n" + pathArquivo;

      //Abrindo e lendo arquivo
      StreamReader sr = File.OpenText(pathArquivo);
      string xmlStr = sr.ReadToEnd();
      sr.Close();

      AssinaturaDigital assinatura = new AssinaturaDigital();

      Certificado certificado = new Certificado();

      // The serial "xxx" is passed to BuscaNroSerie as an empty string.
      System.Security.Cryptography.X509Certificates.X509Certificate2 X509Cert = certificado.BuscaNroSerie(noSerieCert == "xxx" ? string.Empty : noSerieCert);
      int resultado = assinatura.Assinar(xmlStr, tagUri, X509Cert);

      if (resultado == 0)
      {
        string pathDestino = pathArquivo.Substring(0, pathArquivo.LastIndexOf("\\") + 1).Trim();
        // Strips the folder and a four-character extension. For "C:\\d\\a.xml" the name starts
        // after the backslash at index 4 and has length 10 - 4 - 5 = 1, giving "a".
        string arquivo = pathArquivo.Substring(pathArquivo.LastIndexOf("\\") + 1, pathArquivo.Length - 4 - (pathArquivo.LastIndexOf("\\") + 1)).Trim();

        if (File.Exists(pathDestino + "assinado\\" + arquivo + "-assinado.xml"))
          File.Delete(pathDestino + "assinado\\" + arquivo + "-assinado.xml");

        StreamWriter sw = File.CreateText(pathDestino + "assinado\\" + arquivo + "-assinado.xml");
        sw.Write(assinatura.XMLStringAssinado);
        sw.Close();
        sw.Dispose();

        if (File.Exists(pathDestino + "\\gerados\\" + arquivo + ".xml"))
          File.Delete(pathDestino + "\\gerados\\" + arquivo + ".xml");

        File.Move(pathArquivo, pathDestino + "\\gerados\\" + arquivo + ".xml");
      }

      return assinatura.mensagemResultado;
    }

		/// <summary>
		/// Validates an XML file against one schema for the CT-e namespace. Each schema error is
		/// appended to retValidacao.txt by the callback, which also clears ret. Returns true only
		/// if no error was reported during the full read.
		/// </summary>
		public bool ValidarXML(string pathXML, string pathSchema)
		{
			ret = true;

			// The reader and its file stream are closed in the finally, even when loading the
			// schema or reading the file throws.
			XmlValidatingReader reader = new XmlValidatingReader(new XmlTextReader(new StreamReader(pathXML)));
			try
			{
				XmlSchemaCollection myschema = new XmlSchemaCollection();

				myschema.Add("http://www.portalfiscal.inf.br/cte", pathSchema);

				reader.Schemas.Add(myschema);
				reader.ValidationEventHandler += new ValidationEventHandler(reader_ValidationEventHandler);

				while (reader.Read())
				{ };
			}
			finally
			{
				reader.Close();
			}

			return ret;

		}

		/// <summary>
		/// Returns the path of &lt;chCTe&gt;-procCTe.xml in the year folder. An existing file is
		/// reused. Otherwise a new one is built from the signed CT-e file and the matching protocol
		/// in &lt;chCTe&gt;-sit.xml, but only when that protocol's cStat is 100. Otherwise it
		/// returns a message text or an empty string.
		/// </summary>
		public string DistribuicaoCTe(string chCTe)
		{
			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);

			// Endereço base do local das CTe.
			string pathCTe = (chaveCTe.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : chaveCTe.GetValue("PathPrincipal").ToString()) + "\\cte";
			//Colocando o arquivo assinado na pasta de DistCTe
			//Verificar se não consta já autorizada
			string pathDistCTe = pathCTe + "\\arquivos\\procCTe\\20" + chCTe.Substring(2, 4) + "\\";
			string distribuicao = string.Empty;

			if (File.Exists(pathDistCTe + chCTe + "-procCTe.xml"))
			{
				distribuicao = pathDistCTe + chCTe + "-procCTe.xml";
			}
			else
			{
				// Any file in assinado whose name starts with "CTe" plus the key matches. When
				// several match, the loop below keeps the last one enumerated.
				string[] filePathDocCTe = Directory.GetFileSystemEntries(pathCTe + "\\arquivos\\assinado", "CTe" + chCTe + "*.xml");

				if (filePathDocCTe.Length == 0)
				{
					distribuicao = "Arquivo de NF-e não localizado.";
				}
				else
				{
					string arqXMLassinado = string.Empty;

					foreach (string d in filePathDocCTe)
					{
						arqXMLassinado = d;
					}

					if (File.Exists(pathCTe + "\\retornos\\" + chCTe + "-sit.xml"))
					{
						XmlDocument retCTe = new XmlDocument();
						// No external DTDs or entities are resolved while loading the saved reply.
						retCTe.XmlResolver = null;
						retCTe.Load(pathCTe + "\\retornos\\" + chCTe + "-sit.xml");
						XmlNodeList nodelist = retCTe.DocumentElement.ChildNodes;

						// Defaults to the sixth child of the saved reply. Any later child whose
						// inner XML contains the exact <chCTe> element for this key replaces it,
						// and the last such match wins.
						XmlNode nodeProtocolo = nodelist.Item(5);

						//O primeiro item da coleção é o que está sendo procurado, então esse loop for irá inicializar em 7.
						for (int i = 6; i < nodelist.Count; i++)
						{
							if (nodelist.Item(i).InnerXml.IndexOf("<chCTe>" + chCTe + "</chCTe>") > 0)
							{
								nodeProtocolo = nodelist.Item(i);
							}
						}

						string retorno = nodeProtocolo.InnerXml;

						// A protocol other than 100 only shows a warning. distribuicao stays empty
						// and no file is written.
						if (RetornaValorTag(nodeProtocolo.InnerXml, "cStat") != "100")
						{
							MessageBox.Show("Arquivo de Distribuição não autorizado." + "\r\n" + RetornaValorTag(nodeProtocolo.InnerXml, "xMotivo"), "Distribuição NF-e", MessageBoxButtons.OK, MessageBoxIcon.Warning);
						}
						else
						{
							pathCTe = pathCTe + "\\arquivos\\procCTe\\20" + chCTe.Substring(2, 4) + "\\";

							//Ve se existe o diretório informado no registro
							if (!Directory.Exists(pathCTe))
								Directory.CreateDirectory(pathCTe);

							//Inicializa a stringbuilder 
							StringBuilder strbDistCTe = new StringBuilder();
							strbDistCTe.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");

							strbDistCTe.Append("<cteProc xmlns=\"http://www.portalfiscal.inf.br/cte\" versao=\"" +
							  chaveCTe.GetValue("verProc") +
							  "\">");

							StreamReader objReader = new StreamReader(arqXMLassinado);
							while (!objReader.EndOfStream)
							{
								// Lines of the signed file are trimmed by 38 characters each, as
								// in the cancellation file. A shorter line throws and reaches
								// CTeConsulta's catch.
								strbDistCTe.Append(objReader.ReadLine().Remove(0, 38));
							}
							objReader.Close();

							strbDistCTe.Append("<protCTe versao=\"" + chaveCTe.GetValue("verProc") +
								"\" xmlns=\"http://www.portalfiscal.inf.br/cte\">");

							strbDistCTe.Append(nodeProtocolo.InnerXml);

							strbDistCTe.Append("</protCTe>");

							strbDistCTe.Append("</cteProc>");

							StreamWriter txtDistSalva = new StreamWriter(pathCTe + chCTe + "-procCTe.xml");
							txtDistSalva.Write(strbDistCTe.ToString());
							txtDistSalva.Close();

							distribuicao = pathCTe + chCTe + "-procCTe.xml";
						}
					}
					else
					{
						MessageBox.Show("Arquivo referente a Situação Atual da NF-e não foi localizado.\r\n" +
							pathCTe + "\\retornos\\" + chCTe +
							"-sit.xml", "Distribuição NF-e", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
				}
			}

			chaveCTe.Close();

			return distribuicao;
		}

		/// <summary>
		/// Replaces the listed accented Latin letters and cedilla, lower and upper case, with their
		/// plain ASCII letter one character at a time. All other characters are copied unchanged,
		/// so "Ação nº1" becomes "Acao nº1". A null texto throws at texto.Length.
		/// </summary>
		public static string TirarAcentos(string texto)
		{
			string textoSemAcento = "";
			for (int i = 0; i < texto.Length; i++)
			{
				if (texto[i].ToString() == "ã")
					textoSemAcento += "a";
				else if (texto[i].ToString() == "á")
					textoSemAcento += "a";
				else if (texto[i].ToString() == "à")
					textoSemAcento += "a";
				else if (texto[i].ToString() == "â")
					textoSemAcento += "a";
				else if (texto[i].ToString() == "ä")
					textoSemAcento += "a";

				else if (texto[i].ToString() == "é")
					textoSemAcento += "e";
				else if (texto[i].ToString() == "è")
					textoSemAcento += "e";
				else if (texto[i].ToString() == "ê")
					textoSemAcento += "e";
				else if (texto[i].ToString() == "ë")
					textoSemAcento += "e";
				
				else if (texto[i].ToString() == "í")
					textoSemAcento += "i";
				else if (texto[i].ToString() == "ì")
					textoSemAcento += "i";
				else if (texto[i].ToString() == "ï")
					textoSemAcento += "i";

				else if (texto[i].ToString() == "õ")
					textoSemAcento += "o";
				else if (texto[i].ToString() == "ó")
					textoSemAcento += "o";
				else if (texto[i].ToString() == "ò")
					textoSemAcento += "o";
				else if (texto[i].ToString() == "ö")
					textoSemAcento += "o";

				else if (texto[i].ToString() == "ú")
					textoSemAcento += "u";
				else if (texto[i].ToString() == "ù")
					textoSemAcento += "u";
				else if (texto[i].ToString() == "ü")
					textoSemAcento += "u";

				else if (texto[i].ToString() == "ç")
					textoSemAcento += "c";

				else if (texto[i].ToString() == "Ã")
					textoSemAcento += "A";
				else if (texto[i].ToString() == "Á")
					textoSemAcento += "A";
				else if (texto[i].ToString() == "À")
					textoSemAcento += "A";
				else if (texto[i].ToString() == "Â")
					textoSemAcento += "A";
				else if (texto[i].ToString() == "Ä")
					textoSemAcento += "A";

				else if (texto[i].ToString() == "É")
					textoSemAcento += "E";
				else if (texto[i].ToString() == "È")
					textoSemAcento += "E";
				else if (texto[i].ToString() == "Ê")
					textoSemAcento += "E";
				else if (texto[i].ToString() == "Ë")
					textoSemAcento += "E";

				else if (texto[i].ToString() == "Í")
					textoSemAcento += "I";
				else if (texto[i].ToString() == "Ì")
					textoSemAcento += "I";
				else if (texto[i].ToString() == "Ï")
					textoSemAcento += "I";

				else if (texto[i].ToString() == "Õ")
					textoSemAcento += "O";
				else if (texto[i].ToString() == "Ó")
					textoSemAcento += "O";
				else if (texto[i].ToString() == "Ò")
					textoSemAcento += "O";
				else if (texto[i].ToString() == "Ö")
					textoSemAcento += "O";

				else if (texto[i].ToString() == "Ú")
					textoSemAcento += "U";
				else if (texto[i].ToString() == "Ù")
					textoSemAcento += "U";
				else if (texto[i].ToString() == "Ü")
					textoSemAcento += "U";

				else if (texto[i].ToString() == "Ç")
					textoSemAcento += "C";

				else textoSemAcento = textoSemAcento + texto[i];
			}
			return textoSemAcento;
		}

		/// <summary>
		/// Hidden from COM. This is the callback that marks the current ValidarXML run as failed
		/// and appends the error's message, column and line to retValidacao.txt.
		/// </summary>
		[ComVisible(false)]
		private static void reader_ValidationEventHandler(object sender, ValidationEventArgs e)
		{
			ret = false;

			Microsoft.Win32.RegistryKey chaveCTe = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("cte", true);

			string txtpatharquivoretornovalidacao = (chaveCTe.GetValue("PathPrincipal").ToString() == string.Empty ? Application.StartupPath : chaveCTe.GetValue("PathPrincipal").ToString()) +
				"\\cte\\retornos\\retValidacao.txt";

			//Cria o arquivo txt de retorno
			StreamWriter txtRetornoTxt = new StreamWriter(txtpatharquivoretornovalidacao, true, Encoding.ASCII);
			try
			{
				//Gera o txt com o retorno
				txtRetornoTxt.WriteLine(TirarAcentos(
					"* " + e.Exception.Message + "\r\nPosicao: " + e.Exception.LinePosition.ToString() + "\r\nLinha: " +
					e.Exception.LineNumber.ToString()));
			}
			finally
			{
				txtRetornoTxt.Close();
				chaveCTe.Close();
			}
		}
	}
}
