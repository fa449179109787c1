using System.Security.Cryptography.X509Certificates;

namespace x509cert
{
	/// <summary>
	/// Busca o certificado digital no repositório My do usuário atual.
	/// </summary>
	public class Certificado
	{
		/// <summary>
		/// O certificado com esse número de série, ou null. Sem número de série, o primeiro do
		/// repositório que tenha chave privada.
		/// </summary>
		public X509Certificate2 BuscaNroSerie(string noSerieCert)
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);

			try
			{
				if (noSerieCert == string.Empty)
				{
					foreach (X509Certificate2 cert in store.Certificates)
					{
						if (cert.HasPrivateKey)
							return cert;
					}
					return null;
				}

				X509Certificate2Collection achados = store.Certificates.Find(X509FindType.FindBySerialNumber, noSerieCert, false);
				return achados.Count > 0 ? achados[0] : null;
			}
			finally
			{
				store.Close();
			}
		}
	}
}
