/*
 * Exercises util through Iutil, plus its two static helpers, against the shared Ambiente. Files go
 * under the fixture's folder, web service calls go to the local SEFAZ server, and mail goes to the
 * SMTP mailbox. The helpers sign CT-e files and build lots, so consultation, distribution and
 * cancellation run on what earlier calls produced. Each test draws a fresh key so that files never
 * collide.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace xCTe.testes
{
	/// <summary>
	/// Cada job pela interface Iutil, como o ERP (e o exemplo) chama o xCTe; trace sempre false,
	/// pois um MessageBox pararia o teste.
	/// </summary>
	public class UtilTestes : IClassFixture<Ambiente>
	{
		const string NS = "http://www.portalfiscal.inf.br/cte";
		const string Declaracao = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
		const string Serie = Ambiente.Serie;
		/// <summary>
		/// Shared by every test of the class, so each NovaChave call in a run gives a different
		/// key, and the folder that all tests share gets distinct file names.
		/// </summary>
		static int numero;

		readonly Ambiente ambiente;
		/// <summary>
		/// Typed as Iutil so instance calls go through the COM interface. xUnit builds the class
		/// anew for each test, so each test gets its own util.
		/// </summary>
		readonly Iutil cte = new util();

		public UtilTestes(Ambiente ambiente)
		{
			this.ambiente = ambiente;
		}

		[Fact]
		public void CodUFIBGE_DaOCodigoDaSigla()
		{
			Assert.Equal(35, util.CodUFIBGE("SP"));
		}

		[Fact]
		public void CodUFIBGE_SiglaMinusculaDaZero()
		{
			Assert.Equal(0, util.CodUFIBGE("sp"));
		}

		[Fact]
		public void TirarAcentos_TrocaSoAsLetrasDoPortugues()
		{
			// Accented Portuguese letters, capitals and Ç included, lose their marks, while ñ is
			// expected to stay.
			Assert.Equal("Acao Unica E Cedilha ñ", util.TirarAcentos("Ação Única É Çedilha ñ"));
		}

		[Fact]
		public void EnviaEmail_LevaOsAnexosEPulaOSegmentoVazio()
		{
			File.WriteAllText(Path.Combine(ambiente.Pasta, "a.txt"), "a");
			File.WriteAllText(Path.Combine(ambiente.Pasta, "b.txt"), "b");

			// Windows-style paths joined by ';', with a trailing ';' that leaves an empty last
			// segment the method must skip.
			Assert.True(cte.EnviaEmail("dest@teste.com.br", "CT-e", "<b>anexos</b>", ambiente.Pasta + "\\a.txt;" + ambiente.Pasta + "\\b.txt;"));

			// The Mailbox handler stores each received message as a file in the new folder under
			// Caixa, and Single requires exactly one there.
			string mensagem = File.ReadAllText(Directory.GetFiles(Path.Combine(ambiente.Caixa, "new")).Single());
			Assert.Contains("filename=a.txt", mensagem);
			Assert.Contains("filename=b.txt", mensagem);
		}

		[Fact]
		public void AssinarXML_AssinaEMoveAEntradaParaGerados()
		{
			string chave = NovaChave();
			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;
			// CheckSignature with no key verifies against the certificate carried in KeyInfo.
			doc.Load(AssinarCTe(chave));

			SignedXml signedXml = new SignedXml(doc);
			signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
			Assert.True(signedXml.CheckSignature());
			Assert.True(File.Exists(Caminho("arquivos\\gerados\\CTe" + chave + ".xml")));
			Assert.False(File.Exists(Caminho("arquivos\\CTe" + chave + ".xml")));
		}

		[Fact]
		public void AssinarXML_SemArquivoOuSemCertificadoNaoAssina()
		{
			Assert.StartsWith("Arquivo inexistente!", cte.AssinarXML(Caminho("arquivos\\nenhum.xml"), Serie, "infCte"));

			string arquivo = Caminho("arquivos\\semcert.xml");
			File.WriteAllText(arquivo, Declaracao + "<CTe xmlns=\"" + NS + "\"><infCte Id=\"CTe1\"/></CTe>");
			// A serial that matches no certificate gives AssinaturaDigital's code 1 message, and
			// the input file stays where it was.
			Assert.Equal("Certificado digital não encontrado ou sem chave privada.", cte.AssinarXML(arquivo, "0123456789", "infCte"));
			Assert.True(File.Exists(arquivo));
		}

		[Fact]
		public void ValidarXML_AceitaOQueOSchemaAceita()
		{
			Assert.True(cte.ValidarXML(Status("2"), Schema()));
		}

		[Fact]
		public void ValidarXML_RecusaEGravaOErro()
		{
			// Schema types tpAmb as xs:byte, so "x" fails. The error text, naming tpAmb, is
			// expected in retornos\retValidacao.txt.
			Assert.False(cte.ValidarXML(Status("x"), Schema()));
			Assert.Contains("tpAmb", File.ReadAllText(Caminho("retornos\\retValidacao.txt")));
		}

		[Fact]
		public void CTeStatusServico_DaOMotivo()
		{
			// The local server answers cStat 107, and the method is expected to return only the
			// xMotivo.
			Assert.Equal("Servico em Operacao", cte.CTeStatusServico("35", "2", Serie, ambiente.Sefaz, false));
		}

		[Fact]
		public void CTeRecepcao_GravaORetornoEMoveOLote()
		{
			string chave = NovaChave();
			string retorno = Enviar(chave);

			// The return is xMotivo#nRec, and nRec names both the saved receipt and the moved lot.
			Assert.StartsWith("Lote recebido com sucesso#", retorno);
			string nRec = retorno.Split('#')[1];
			Assert.True(File.Exists(Caminho("retornos\\" + nRec + "-rec.xml")));
			Assert.True(File.Exists(Caminho("lotes\\transmitidos\\lote" + chave.Substring(28) + "-nRec" + nRec + ".xml")));
			Assert.False(File.Exists(Caminho("lotes\\lote" + chave.Substring(28) + ".xml")));
		}

		[Fact]
		public void CTeRetRecepcao_DaOMotivoDeCadaCTe()
		{
			string chave = NovaChave();
			string nRec = Enviar(chave).Split('#')[1];

			// For one CT-e, the lot's motive, the key and the CT-e's motive each end in CRLF,
			// followed by one empty line.
			Assert.Equal("Lote processado\r\n" + chave + "\r\nAutorizado o uso do CT-e\r\n\r\n",
				cte.CTeRetRecepcao("2", Serie, ambiente.Sefaz, nRec, false, "35"));
		}

		[Fact]
		public void CTeConsulta_AutorizadoGravaASituacaoEODeDistribuicao()
		{
			string chave = NovaChave();
			Enviar(chave);

			// An authorized CT-e's motive is followed by a space and more text.
			Assert.StartsWith("Autorizado o uso do CT-e ", Consultar(chave));
			Assert.True(File.Exists(Caminho("retornos\\" + chave + "-sit.xml")));
			Assert.True(File.Exists(ProcCTe(chave)));
		}

		[Fact]
		public void CTeConsulta_ChaveNuncaEnviadaNaoGeraDistribuicao()
		{
			string chave = NovaChave();

			Assert.StartsWith("Rejeicao: CT-e nao consta na base de dados da SEFAZ", Consultar(chave));
			// The local server answers 217 for a key it never authorized, so no procCTe may be
			// written.
			Assert.False(File.Exists(ProcCTe(chave)));
		}

		[Fact]
		public void DistribuicaoCTe_JuntaOCTeAssinadoEOProtocolo()
		{
			string chave = NovaChave();
			Enviar(chave);
			Consultar(chave);
			// Deleting the file ensures that the one checked below was written by DistribuicaoCTe
			// and not left behind by CTeConsulta.
			File.Delete(ProcCTe(chave));

			Assert.Equal(ProcCTe(chave), cte.DistribuicaoCTe(chave));
			XmlDocument proc = new XmlDocument();
			proc.Load(ProcCTe(chave));
			Assert.Equal("cteProc", proc.DocumentElement.LocalName);
			Assert.Equal("CTe" + chave, ((XmlElement)proc.GetElementsByTagName("infCte", NS)[0]).GetAttribute("Id"));
			Assert.Equal("100", proc.GetElementsByTagName("protCTe", NS)[0]["infProt", NS]["cStat", NS].InnerText);
		}

		[Fact]
		public void DistribuicaoCTe_SemArquivoAssinado()
		{
			Assert.Equal("Arquivo de NF-e não localizado.", cte.DistribuicaoCTe(NovaChave()));
		}

		[Fact]
		public void CTeCancelamento_GravaORetornoEODeDistribuicao()
		{
			string chave = NovaChave();
			Enviar(chave);
			// "xxx": o primeiro certificado do repositório com chave privada.
			string cancelamento = Assinar(chave + "-canc", "<cancCTe xmlns=\"" + NS + "\" versao=\"3.00\"><infCanc Id=\"ID" + chave + "\">" +
				"<tpAmb>2</tpAmb><xServ>CANCELAR</xServ><chCTe>" + chave + "</chCTe><nProt>1</nProt><xJust>Teste de cancelamento</xJust>" +
				"</infCanc></cancCTe>", "infCanc", "xxx");

			// The later Consultar sees the cancellation because the local server keeps it in
			// memory for the key and answers 101.
			Assert.Contains("Cancelamento de CT-e homologado", cte.CTeCancelamento("2", Serie, ambiente.Sefaz, cancelamento, chave, false, "35"));
			XmlDocument can = new XmlDocument();
			can.Load(Caminho("retornos\\" + chave + "-can.xml"));
			Assert.Equal("retCancCTe", can.DocumentElement.LocalName);
			Assert.True(File.Exists(ProcCTe(chave).Replace("-procCTe", "-procCancCTe")));
			Assert.StartsWith("Cancelamento de CT-e homologado", Consultar(chave));
		}

		[Fact]
		public void CTeInutilizacao_DaORetorno()
		{
			// A key is drawn only to give the file a unique name. The server echoes ano, CNPJ,
			// mod, serie and the number range, and answers 102.
			string inutilizacao = Assinar("inut" + NovaChave(), "<inutCTe xmlns=\"" + NS + "\" versao=\"3.00\"><infInut Id=\"ID3526123456780001955700100000000500000009\">" +
				"<tpAmb>2</tpAmb><xServ>INUTILIZAR</xServ><cUF>35</cUF><ano>26</ano><CNPJ>12345678000195</CNPJ><mod>57</mod><serie>1</serie>" +
				"<nCTIni>5</nCTIni><nCTFin>9</nCTFin><xJust>Teste de inutilizacao</xJust></infInut></inutCTe>", "infInut", Serie);

			Assert.Contains("Inutilizacao de numero homologado", cte.CTeInutilizacao(Serie, ambiente.Sefaz, inutilizacao, false, "35"));
		}

		// Caminho no estilo do Windows, como o ERP o passa: PathPrincipal\cte\...
		string Caminho(string relativo)
		{
			return ambiente.Pasta + "\\cte\\" + relativo;
		}

		string ProcCTe(string chave)
		{
			// Characters 2 to 5 of the key are its year and month, so the files sit in a folder
			// named 20 followed by those four digits.
			return Caminho("arquivos\\procCTe\\20" + chave.Substring(2, 4) + "\\" + chave + "-procCTe.xml");
		}

		static string NovaChave()
		{
			// Builds a 44-character key from 25 fixed leading characters, numero padded to nine
			// digits and 10 fixed trailing characters.
			return "3526121234567800019557001" + (++numero).ToString("D9") + "1123456780";
		}

		// Grava o XML numa linha, com a declaração, e o assina; devolve o arquivo assinado.
		string Assinar(string nome, string xml, string tag, string serie)
		{
			// The file is a single line that starts with the XML declaration. The signed output is
			// expected in arquivos\assinado with -assinado appended to the name.
			File.WriteAllText(Caminho("arquivos\\" + nome + ".xml"), Declaracao + xml);
			Assert.Equal("Assinatura realizada com sucesso.", cte.AssinarXML(Caminho("arquivos\\" + nome + ".xml"), serie, tag));
			return Caminho("arquivos\\assinado\\" + nome + "-assinado.xml");
		}

		string AssinarCTe(string chave)
		{
			// Minimal CT-e whose infCte Id is CTe plus the key; the local server strips the CTe
			// prefix to recover the key it authorizes.
			return Assinar("CTe" + chave, "<CTe xmlns=\"" + NS + "\"><infCte Id=\"CTe" + chave + "\" versao=\"3.00\">" +
				"<ide><cUF>35</cUF><tpAmb>2</tpAmb></ide></infCte></CTe>", "infCte", Serie);
		}

		// Envia um lote com o CT-e assinado; o nome do lote tem os 20 caracteres que CTeRecepcao corta.
		string Enviar(string chave)
		{
			// The key has 44 characters, so Substring(28) keeps the last 16. With numero 1 that is
			// 0000011123456780, giving lote0000011123456780, which is 20 characters.
			string lote = Caminho("lotes\\lote" + chave.Substring(28) + ".xml");
			File.WriteAllText(lote, Declaracao + "<enviCTe xmlns=\"" + NS + "\" versao=\"3.00\"><idLote>1</idLote>" +
				File.ReadAllText(AssinarCTe(chave)).Substring(Declaracao.Length) + "</enviCTe>");
			return cte.CTeRecepcao(Serie, ambiente.Sefaz, lote, false, "35");
		}

		string Consultar(string chave)
		{
			return cte.CTeConsulta("2", Serie, ambiente.Sefaz, chave, false, "35");
		}

		string Status(string tpAmb)
		{
			string arquivo = Path.Combine(ambiente.Pasta, "status" + tpAmb + ".xml");
			// No declaration and no prefix: tpAmb sits in the schema's target namespace through
			// the default xmlns.
			File.WriteAllText(arquivo, "<consStatServCte xmlns=\"" + NS + "\"><tpAmb>" + tpAmb + "</tpAmb></consStatServCte>");
			return arquivo;
		}

		string Schema()
		{
			string arquivo = Path.Combine(ambiente.Pasta, "consStatServCte.xsd");
			File.WriteAllText(arquivo, "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"" + NS + "\" elementFormDefault=\"qualified\">" +
				"<xs:element name=\"consStatServCte\"><xs:complexType><xs:sequence><xs:element name=\"tpAmb\" type=\"xs:byte\"/>" +
				"</xs:sequence></xs:complexType></xs:element></xs:schema>");
			return arquivo;
		}
	}
}
