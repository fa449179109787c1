// Proxy SOAP do serviço CteInutilizacao da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeInutilizacao
{
	/// <summary>
	/// No Url is given here, so the caller sets it before calling cteInutilizacaoCT.
	/// </summary>
	[WebServiceBinding(Name = "CteInutilizacaoSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteInutilizacao")]
	public class CteInutilizacao : SoapHttpClientProtocol
	{
		public cteCabecMsg cteCabecMsgValue;

		public CteInutilizacao()
		{
			// SOAP 1.2 means an application/soap+xml request whose Content-Type carries the
			// action. The local server in stubs takes the operation name from the last segment of
			// that action.
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteInutilizacao/cteInutilizacaoCT", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteInutilizacao")]
		public XmlNode cteInutilizacaoCT([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteInutilizacao")] XmlNode cteDadosMsg)
		{
			// Invoke sends cteDadosMsg as the body element, with cteCabecMsgValue as the header,
			// and returns the reply element as results[0].
			object[] results = this.Invoke("cteInutilizacaoCT", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteInutilizacao")]
	public class cteCabecMsg : SoapHeader
	{
		/// <summary>
		/// cUF and versaoDados serialize as child elements of cteCabecMsg in the service namespace.
		/// </summary>
		public string cUF;

		public string versaoDados;
	}
}
