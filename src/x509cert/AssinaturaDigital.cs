/*
 * Signs one element of an XML string with a certificate's private key and appends an enveloped
 * XML-DSig signature next to it. The outcome is reported as a numeric code plus a message in
 * public fields. Assinar checks the key, the parse, a single matching tag and its Id, in that
 * order, and stops at the first failure.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace x509cert
{
	/// <summary>
	/// Assinatura XML envelopada, como a SEFAZ pede: RSA-SHA1, C14N, e o certificado no KeyInfo.
	/// </summary>
	public class AssinaturaDigital
	{
		public string XMLStringAssinado;
		public string mensagemResultado;

		/// <summary>
		/// Assina o elemento tagUri pelo seu Id. Retorna 0 quando assinou; senão o código do erro,
		/// com a mensagem em mensagemResultado.
		/// </summary>
		public int Assinar(string xml, string tagUri, X509Certificate2 cert)
		{
			if (cert == null || !cert.HasPrivateKey)
				return Erro(1, "Certificado digital não encontrado ou sem chave privada.");

			XmlDocument doc = new XmlDocument();
			doc.PreserveWhitespace = true;

			try
			{
				doc.LoadXml(xml);
			}
			catch (XmlException ex)
			{
				return Erro(2, "XML mal formado.\r\n" + ex.Message);
			}

			// Matches the element's qualified name, so a prefixed element such as cte:infCte is
			// not found by infCte.
			XmlNodeList tags = doc.GetElementsByTagName(tagUri);

			if (tags.Count == 0)
				return Erro(3, "A tag " + tagUri + " não existe no XML.");
			if (tags.Count > 1)
				return Erro(4, "A tag " + tagUri + " existe mais de uma vez no XML.");

			XmlElement elemento = (XmlElement)tags[0];
			string id = elemento.GetAttribute("Id");

			// GetAttribute gives an empty string both for a missing Id and for Id="", so both
			// cases return 5.
			if (id == string.Empty)
				return Erro(5, "A tag " + tagUri + " não tem o atributo Id.");

			try
			{
				SignedXml signedXml = new SignedXml(doc);
				signedXml.SigningKey = cert.PrivateKey;
				signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

				Reference reference = new Reference("#" + id);
				reference.DigestMethod = SignedXml.XmlDsigSHA1Url;
				reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				reference.AddTransform(new XmlDsigC14NTransform());
				signedXml.AddReference(reference);

				KeyInfo keyInfo = new KeyInfo();
				keyInfo.AddClause(new KeyInfoX509Data(cert));
				signedXml.KeyInfo = keyInfo;

				signedXml.ComputeSignature();

				// The signature becomes the last child of the signed element's parent. When that
				// element is the root, its parent is the document, which cannot take a second
				// root, so this throws and returns 6.
				elemento.ParentNode.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
			}
			catch (Exception ex)
			{
				return Erro(6, "Falha ao assinar o XML.\r\n" + ex.Message);
			}

			XMLStringAssinado = doc.OuterXml;
			mensagemResultado = "Assinatura realizada com sucesso.";
			return 0;
		}

		private int Erro(int codigo, string mensagem)
		{
			mensagemResultado = mensagem;
			return codigo;
		}
	}
}
