/*
 * Declares the COM-visible interface through which util's instance methods are called. It covers
 * e-mail, signing and schema validation of files, and the SEFAZ CT-e calls, which take a
 * certificate serial, the service host and a trace flag and return text.
 */
using System.Runtime.InteropServices;

namespace xCTe
{
	/// <summary>
	/// Interface COM pela qual o ERP chama os métodos de instância de util.
	/// </summary>
	[ComVisible(true)]
	public interface Iutil
	{
		/// <summary>
		/// pathFile lists the attachments separated by ';'. The tests send a trailing ';' and
		/// expect both files to be attached.
		/// </summary>
		bool EnviaEmail(string emailDest, string assunto, string msg, string pathFile);

		string CTeRetRecepcao(string tbAmb, string noSerieCert, string hostWS, string nRec, bool trace, string cUF);

		string CTeInutilizacao(string noSerieCert, string hostWS, string pathXML, bool trace, string cUF);

		string CTeCancelamento(string tpAmb, string noSerieCert, string hostWS, string pathXML, string chCTe,
			bool trace, string cUF);

		string CTeConsulta(string tpAmb, string noSerieCert, string hostWS, string chCTe, bool trace, string cUF);

		string CTeStatusServico(string cUF, string tpAmb, string noSerieCert, string hostWS, bool trace);

		string CTeRecepcao(string noSerieCert, string hostWS, string pathLoteXML, bool trace, string cUF);

		string AssinarXML(string pathArquivo, string noSerieCert, string tagUri);

		bool ValidarXML(string pathXML, string pathSchema);

		string DistribuicaoCTe(string chCTe);
	}
}
