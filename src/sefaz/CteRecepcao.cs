// Proxy SOAP do serviço CteRecepcao da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeRecepcao
{
	/// <summary>
	/// Unlike the other proxies, the operation here is cteRecepcaoLote, and its reply element is
	/// cteRecepcaoLoteResult.
	/// </summary>
	[WebServiceBinding(Name = "CteRecepcaoSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRecepcao")]
	public class CteRecepcao : SoapHttpClientProtocol
	{
		public cteCabecMsg cteCabecMsgValue;

		public CteRecepcao()
		{
			// SOAP 1.2 carries the action in the Content-Type header, which is where the local
			// server in stubs reads it from.
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteRecepcao/cteRecepcaoLote", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRecepcao")]
		public XmlNode cteRecepcaoLote([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRecepcao")] XmlNode cteDadosMsg)
		{
			// The lot goes as the body element cteDadosMsg together with the cteCabecMsgValue
			// header, and results[0] is the reply element.
			object[] results = this.Invoke("cteRecepcaoLote", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRecepcao")]
	public class cteCabecMsg : SoapHeader
	{
		public string cUF;

		public string versaoDados;
	}
}
