// Proxy SOAP do serviço CteRetRecepcao da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeRetRecepcao
{
	[WebServiceBinding(Name = "CteRetRecepcaoSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRetRecepcao")]
	public class CteRetRecepcao : SoapHttpClientProtocol
	{
		/// <summary>
		/// Header sent with each call; because it is InOut, it is refilled from the reply's header.
		/// </summary>
		public cteCabecMsg cteCabecMsgValue;

		public CteRetRecepcao()
		{
			// SOAP 1.2 puts the action into the Content-Type header rather than into a SOAPAction
			// header.
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteRetRecepcao/cteRetRecepcao", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRetRecepcao")]
		public XmlNode cteRetRecepcao([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRetRecepcao")] XmlNode cteDadosMsg)
		{
			// The operation and the method share the service's name, with a lowercase c. The reply
			// arrives as the element cteRetRecepcaoResult, which is returned as results[0].
			object[] results = this.Invoke("cteRetRecepcao", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteRetRecepcao")]
	public class cteCabecMsg : SoapHeader
	{
		public string cUF;

		public string versaoDados;
	}
}
