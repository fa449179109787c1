// Proxy SOAP do serviço CteCancelamento da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeCancelamento
{
	/// <summary>
	/// Url is not set here, so the caller has to set it to the service address before calling
	/// cteCancelamentoCT, or the call fails.
	/// </summary>
	[WebServiceBinding(Name = "CteCancelamentoSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteCancelamento")]
	public class CteCancelamento : SoapHttpClientProtocol
	{
		public cteCabecMsg cteCabecMsgValue;

		public CteCancelamento()
		{
			// SOAP 1.2 sends the action as the action parameter of the Content-Type header, which
			// is where the local SEFAZ server in stubs reads the operation name.
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteCancelamento/cteCancelamentoCT", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteCancelamento")]
		public XmlNode cteCancelamentoCT([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteCancelamento")] XmlNode cteDadosMsg)
		{
			// Bare style sends cteDadosMsg itself as the body element, with cteCabecMsgValue as
			// the header. The reply element, cteCancelamentoCTResult, is the only item of results.
			object[] results = this.Invoke("cteCancelamentoCT", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteCancelamento")]
	public class cteCabecMsg : SoapHeader
	{
		public string cUF;

		public string versaoDados;
	}
}
