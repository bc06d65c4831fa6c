using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Exemplo
{
    /// <summary>
    /// Faz o papel do ERP: cria a classe pelo ProgId ou pelo nome completo, como o COM faria, chama o
    /// método pelo nome com os demais argumentos e imprime o que ele responde.
    /// Uso: Exemplo.exe ProgIdOuClasse Metodo [argumentos...]
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Uso: Exemplo.exe ProgIdOuClasse Metodo [argumentos...]");
                return 2;
            }
            Type tipo = new[] { "NFSeInterop", "nfseNacional" }.Select(Assembly.Load).SelectMany(a => a.GetExportedTypes())
                .FirstOrDefault(t => t.IsClass && (t.FullName == args[0] || t.GetCustomAttribute<ProgIdAttribute>()?.Value == args[0]));
            if (tipo == null)
            {
                Console.Error.WriteLine("Classe não encontrada: " + args[0]);
                return 2;
            }
            object objeto = Activator.CreateInstance(tipo);
            MethodInfo metodo = tipo.GetMethod(args[1]);
            object[] valores = metodo.GetParameters()
                .Select((p, i) => Convert.ChangeType(i + 2 < args.Length ? args[i + 2] : "", p.ParameterType, CultureInfo.InvariantCulture))
                .ToArray();
            Console.WriteLine(metodo.Invoke(objeto, valores));
            return 0;
        }
    }
}
