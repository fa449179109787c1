// Stand-in for SEFAZ's CT-e web services, which can't be had here: a small SOAP 1.2 server on
// loopback that answers the six services the library calls, computing each answer from what it
// received and kept in memory. Usage: mono sefaz.exe PORT
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace sefaz
{
	class Program
	{
		const string NS = "http://www.portalfiscal.inf.br/cte";
		const string SOAP = "http://www.w3.org/2003/05/soap-envelope";
		const string VerAplic = "STANDIN-1.0";

		static long sequencia;
		static string versao, cUF, tpAmb;
		// nRec -> protCTe de cada CT-e do lote; chCTe -> protCTe autorizado; chCTe -> retCancCTe.
		static Dictionary<string, string> lotes = new Dictionary<string, string>();
		static Dictionary<string, string> autorizados = new Dictionary<string, string>();
		static Dictionary<string, string> cancelados = new Dictionary<string, string>();

		static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			// Listens on plain HTTP on loopback with no client certificate, whereas SEFAZ serves
			// these services over HTTPS and requires the issuer's certificate for mutual TLS.
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("SEFAZ stand-in em http://127.0.0.1:" + args[0] + "/");

			while (true)
			{
				HttpListenerContext contexto = listener.GetContext();
				string resposta;
				try
				{
					XmlDocument envelope = new XmlDocument();
					envelope.PreserveWhitespace = true;
					envelope.Load(contexto.Request.InputStream);

					XmlElement dados = (XmlElement)envelope.GetElementsByTagName("cteDadosMsg")[0];
					XmlElement msg = null;
					foreach (XmlNode filho in dados.ChildNodes)
						if (msg == null && filho is XmlElement)
							msg = (XmlElement)filho;

					XmlNode cabecUF = envelope.GetElementsByTagName("cUF")[0];
					cUF = cabecUF == null ? string.Empty : cabecUF.InnerText;
					versao = msg.GetAttribute("versao");
					tpAmb = Valor(msg, "tpAmb");

					// A operação é o fim da action do Content-Type: ".../CteConsulta/cteConsultaCT".
					string operacao = Regex.Match(contexto.Request.ContentType, "action=\"[^\"]*/([^\"]*)\"").Groups[1].Value;

					resposta = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SOAP + "\"><soap:Body>" +
						"<" + operacao + "Result xmlns=\"" + dados.NamespaceURI + "\">" + Responder(msg) + "</" + operacao + "Result>" +
						"</soap:Body></soap:Envelope>";
					contexto.Response.ContentType = "application/soap+xml; charset=utf-8";
				}
				catch (Exception ex)
				{
					contexto.Response.StatusCode = 500;
					resposta = ex.ToString();
				}

				byte[] corpo = Encoding.UTF8.GetBytes(resposta);
				contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
				contexto.Response.Close();
			}
		}

		static string Responder(XmlElement msg)
		{
			string agora = Tag("dhRecbto", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
			string inicio = Tag("tpAmb", tpAmb) + Tag("verAplic", VerAplic);

			switch (msg.LocalName)
			{
				case "consStatServCte":
					return Raiz("retConsStatServCte", inicio + Status("107", "Servico em Operacao") + Tag("cUF", cUF) + agora);

				case "enviCTe":
					string nRec = Numero();
					string protocolos = string.Empty;
					foreach (XmlElement cte in msg.GetElementsByTagName("CTe", NS))
						protocolos += Protocolo(cte, inicio, agora);
					lotes[nRec] = protocolos;
					return Raiz("retEnviCte", Tag("tpAmb", tpAmb) + Tag("cUF", cUF) + Tag("verAplic", VerAplic) +
						Status("103", "Lote recebido com sucesso") +
						"<infRec>" + Tag("nRec", nRec) + agora + Tag("tMed", "1") + "</infRec>");

				case "consReciCTe":
					string lote = Valor(msg, "nRec");
					if (!lotes.ContainsKey(lote))
						return Raiz("retConsReciCTe", inicio + Tag("nRec", lote) + Status("106", "Lote nao localizado") + Tag("cUF", cUF));
					// Any known receipt gets 104 with its protocols at once, whereas SEFAZ may
					// answer 105, lot in processing, until it has handled the lot.
					return Raiz("retConsReciCTe", inicio + Tag("nRec", lote) + Status("104", "Lote processado") + Tag("cUF", cUF) + lotes[lote]);

				case "consSitCTe":
					string chave = Valor(msg, "chCTe");
					if (!autorizados.ContainsKey(chave))
						return Raiz("retConsSitCTe", inicio + NaoConsta() + Tag("cUF", cUF));
					if (cancelados.ContainsKey(chave))
						return Raiz("retConsSitCTe", inicio + Status("101", "Cancelamento de CT-e homologado") + Tag("cUF", cUF) +
							autorizados[chave] + cancelados[chave]);
					return Raiz("retConsSitCTe", inicio + Status("100", "Autorizado o uso do CT-e") + Tag("cUF", cUF) + autorizados[chave]);

				case "cancCTe":
					string chCTe = Valor(msg, "chCTe");
					if (!autorizados.ContainsKey(chCTe))
						return Raiz("retCancCTe", "<infCanc>" + inicio + NaoConsta() + Tag("cUF", cUF) + Tag("chCTe", chCTe) + agora + "</infCanc>");
					cancelados[chCTe] = Raiz("retCancCTe", "<infCanc>" + inicio + Status("101", "Cancelamento de CT-e homologado") +
						Tag("cUF", cUF) + Tag("chCTe", chCTe) + agora + Tag("nProt", Numero()) + "</infCanc>");
					return cancelados[chCTe];

				case "inutCTe":
					string faixa = string.Empty;
					foreach (string nome in new string[] { "ano", "CNPJ", "mod", "serie", "nCTIni", "nCTFin" })
						faixa += Tag(nome, Valor(msg, nome));
					return Raiz("retInutCTe", "<infInut>" + inicio + Status("102", "Inutilizacao de numero homologado") +
						Tag("cUF", cUF) + faixa + agora + Tag("nProt", Numero()) + "</infInut>");
			}

			throw new ArgumentException("Mensagem desconhecida: " + msg.LocalName);
		}

		/// <summary>
		/// protCTe de um CT-e do lote: autorizado (100) quando a assinatura confere, senão 297.
		/// </summary>
		static string Protocolo(XmlElement cte, string inicio, string agora)
		{
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			doc.LoadXml(cte.OuterXml);

			XmlElement infCte = (XmlElement)doc.GetElementsByTagName("infCte", NS)[0];
			XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
			string chCTe = infCte.GetAttribute("Id").Replace("CTe", string.Empty);
			bool valida = false;
			try
			{
				SignedXml signedXml = new SignedXml(doc);
				signedXml.LoadXml(assinatura);
				// Only the XML signature is checked here, and a valid one gives 100. SEFAZ also
				// validates the schema, the certificate and the content before authorizing, and
				// rejects with other codes.
				valida = signedXml.CheckSignature();
			}
			catch (Exception)
			{
			}

			string digVal = assinatura == null ? string.Empty : Valor(assinatura, "DigestValue");
			string protCTe = "<protCTe versao=\"" + versao + "\"><infProt>" + inicio + Tag("chCTe", chCTe) + agora +
				Tag("nProt", Numero()) + Tag("digVal", digVal) +
				(valida ? Status("100", "Autorizado o uso do CT-e") : Status("297", "Rejeicao: Assinatura difere do calculado")) +
				"</infProt></protCTe>";
			if (valida)
				autorizados[chCTe] = protCTe;
			return protCTe;
		}

		static string Valor(XmlElement elemento, string nome)
		{
			XmlNode no = elemento.GetElementsByTagName(nome, elemento.NamespaceURI)[0];
			return no == null ? string.Empty : no.InnerText;
		}

		static string Numero()
		{
			return (100000000000000 + ++sequencia).ToString();
		}

		static string NaoConsta()
		{
			return Status("217", "Rejeicao: CT-e nao consta na base de dados da SEFAZ");
		}

		static string Status(string cStat, string xMotivo)
		{
			return Tag("cStat", cStat) + Tag("xMotivo", xMotivo);
		}

		static string Tag(string nome, string valor)
		{
			return "<" + nome + ">" + SecurityElement.Escape(valor) + "</" + nome + ">";
		}

		static string Raiz(string nome, string conteudo)
		{
			return "<" + nome + " versao=\"" + versao + "\" xmlns=\"" + NS + "\">" + conteudo + "</" + nome + ">";
		}
	}
}
