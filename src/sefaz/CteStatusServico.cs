// Proxy SOAP do serviço CteStatusServico da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeStatusServico
{
	/// <summary>
	/// Callers must set Url to the service address before calling cteStatusServicoCT, since nothing
	/// here sets it.
	/// </summary>
	[WebServiceBinding(Name = "CteStatusServicoSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteStatusServico")]
	public class CteStatusServico : SoapHttpClientProtocol
	{
		public cteCabecMsg cteCabecMsgValue;

		public CteStatusServico()
		{
			// With SOAP 1.2 the action travels in the Content-Type header, which the local server
			// in stubs parses to name its reply.
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteStatusServico/cteStatusServicoCT", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteStatusServico")]
		public XmlNode cteStatusServicoCT([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteStatusServico")] XmlNode cteDadosMsg)
		{
			// Invoke sends cteDadosMsg bare as the body element, plus the cteCabecMsgValue header,
			// and results[0] is the reply element in the service namespace.
			object[] results = this.Invoke("cteStatusServicoCT", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteStatusServico")]
	public class cteCabecMsg : SoapHeader
	{
		public string cUF;

		public string versaoDados;
	}
}
