/*
 * Prepares, once per test class, what util reads from its surroundings: a fresh temporary folder
 * with the cte subfolders, registry values under HKCU pointing at it and at a local SMTP port, and
 * the test certificate with its key. It also starts the local SEFAZ server and an aiosmtpd
 * mailbox, and the constructor waits until both are listening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace xCTe.testes
{
	/// <summary>
	/// O que o ERP e a máquina dão ao xCTe: as chaves do registro, o certificado de teste.pfx no
	/// repositório My, a SEFAZ (stand-in de stubs/sefaz) e um servidor SMTP (aiosmtpd).
	/// </summary>
	public class Ambiente : IDisposable
	{
		/// <summary>
		/// The tests pass this value as noSerieCert, so it has to be the serial number of the
		/// certificate in teste.pfx.
		/// </summary>
		public const string Serie = "2F9B3847160088353F6DD1A992D8A013039A7C0E";
		/// <summary>
		/// A new GUID-named folder per fixture, so runs don't share files; it is written as
		/// PathPrincipal in the registry.
		/// </summary>
		public readonly string Pasta = Path.Combine(Path.GetTempPath(), "xcte-" + Guid.NewGuid().ToString("N"));
		public readonly string Caixa;
		public readonly string Sefaz;
		readonly Process sefaz, smtp;

		public Ambiente()
		{
			foreach (string sub in new string[] { "retornos", "arquivos/assinado", "arquivos/gerados", "lotes/transmitidos" })
				Directory.CreateDirectory(Path.Combine(Pasta, "cte", sub));

			int portaSmtp = PortaLivre();
			Gravar("cte", "PathPrincipal", Pasta, "UnidadeFederada", "SP", "VerProc", "3.00", "verProc", "3.00");
			Gravar("cte\\proxy", "Host", "", "Porta", "", "Usuario", "", "Senha", "");
			Gravar("cte\\eMail", "ServidorSMTP", "127.0.0.1", "Porta", portaSmtp.ToString(), "SSL", "0",
				"eMail", "cte@teste.com.br", "Senha", "teste", "NomeExibicao", "xCTe");

			string pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx");
			// Adds the certificate and then imports its private key from the same pfx into the
			// user's My store. Each step is awaited so the key is in place before any test signs.
			Iniciar("certmgr", "-add -c -p teste My " + pfx, true).WaitForExit();
			Iniciar("certmgr", "-importKey -c -p teste My " + pfx, true).WaitForExit();

			int portaSefaz = PortaLivre();
			sefaz = Iniciar("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sefaz.exe") + " " + portaSefaz, true);
			// The server prints one line after its listener starts, so reading that line waits
			// until the port is open.
			sefaz.StandardOutput.ReadLine();
			Sefaz = "http://127.0.0.1:" + portaSefaz + "/";

			Caixa = Path.Combine(Pasta, "caixa");
			smtp = Iniciar("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + portaSmtp + " -c aiosmtpd.handlers.Mailbox " + Caixa, false);
			// aiosmtpd's output is not redirected, so the port is polled instead: 100 tries 100 ms
			// apart, about ten seconds.
			for (int tentativa = 0; !Aberta(portaSmtp); tentativa++)
			{
				if (tentativa == 100)
					throw new TimeoutException("O servidor SMTP não abriu a porta " + portaSmtp);
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			sefaz.Kill();
			smtp.Kill();
			Directory.Delete(Pasta, true);
		}

		static void Gravar(string chave, params string[] nomesEValores)
		{
			RegistryKey regkey = Registry.CurrentUser.CreateSubKey(chave);
			// The arguments alternate name then value, so their count must be even.
			for (int i = 0; i < nomesEValores.Length; i += 2)
				regkey.SetValue(nomesEValores[i], nomesEValores[i + 1]);
			regkey.Close();
		}

		static Process Iniciar(string programa, string argumentos, bool lerSaida)
		{
			ProcessStartInfo info = new ProcessStartInfo(programa, argumentos);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = lerSaida;
			return Process.Start(info);
		}

		static int PortaLivre()
		{
			TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int porta = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return porta;
		}

		static bool Aberta(int porta)
		{
			try
			{
				new TcpClient("127.0.0.1", porta).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}
	}
}
