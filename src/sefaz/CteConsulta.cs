// Proxy SOAP do serviço CteConsulta da SEFAZ, como uma referência web o gera a partir do WSDL.
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace xCTe.sefazCTeConsulta
{
	[WebServiceBinding(Name = "CteConsultaSoap12", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta")]
	public class CteConsulta : SoapHttpClientProtocol
	{
		/// <summary>
		/// Sent as a SOAP header with every call. Because it is InOut, the header in the reply is
		/// read back into this field.
		/// </summary>
		public cteCabecMsg cteCabecMsgValue;

		public CteConsulta()
		{
			this.SoapVersion = SoapProtocolVersion.Soap12;
		}

		[SoapHeader("cteCabecMsgValue", Direction = SoapHeaderDirection.InOut)]
		[SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta/cteConsultaCT", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
		[return: XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta")]
		public XmlNode cteConsultaCT([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta")] XmlNode cteDadosMsg)
		{
			// The reply element, cteConsultaCTResult in the service namespace, is deserialized as
			// a plain XmlNode and comes back as results[0].
			object[] results = this.Invoke("cteConsultaCT", new object[] { cteDadosMsg });
			return (XmlNode)results[0];
		}
	}

	/// <summary>
	/// Each proxy has its own header class because each service's header lives in that service's
	/// namespace.
	/// </summary>
	[XmlRoot(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CteConsulta")]
	public class cteCabecMsg : SoapHeader
	{
		public string cUF;

		public string versaoDados;
	}
}
