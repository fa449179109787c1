using System;
using System.Reflection;
using Microsoft.Win32;

namespace xCTe.exemplo
{
	/// <summary>
	/// Faz o papel do ERP, que carrega o xCTe por COM:
	///   reg CHAVE nome=valor ...  grava valores texto em HKCU\CHAVE;
	///   METODO arg ...            chama o método de util e mostra o que ele retorna.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			if (args[0] == "reg")
			{
				RegistryKey chave = Registry.CurrentUser.CreateSubKey(args[1]);
				for (int i = 2; i < args.Length; i++)
				{
					int igual = args[i].IndexOf('=');
					chave.SetValue(args[i].Substring(0, igual), args[i].Substring(igual + 1));
				}
				chave.Close();
				return;
			}

			// Os métodos de instância pela interface COM; CodUFIBGE e TirarAcentos são estáticos.
			MethodInfo metodo = typeof(Iutil).GetMethod(args[0]) ?? typeof(util).GetMethod(args[0]);
			ParameterInfo[] parametros = metodo.GetParameters();
			object[] valores = new object[parametros.Length];

			for (int i = 0; i < parametros.Length; i++)
				valores[i] = Convert.ChangeType(args[i + 1], parametros[i].ParameterType);

			Iutil cte = new util();
			Console.WriteLine(metodo.Invoke(cte, valores));
		}
	}
}
