using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NfseNacional.Tests
{
    /// <summary>
    /// O que os testes partilham: o certificado de teste no repositório My do usuário, o stand-in do
    /// serviço nacional numa porta livre com NFSE_URL_BASE apontando para ele, e os DPS de teste.
    /// </summary>
    static class Ambiente
    {
        public const string Thumbprint = "DEB3CF351A6C80F5DAC9529BF2C79C3BBE6E4B4D";
        public const string NroSerie = "2DDB8028E3CC53855AD7F61C5515498AC93B0824";
        public const string Cnpj = "12345678000195";
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        static int ultimoDps;

        static Ambiente()
        {
            Executar("certmgr", "-add -c My \"" + Path.Combine(Pasta, "teste.cer") + "\"");
            Executar("certmgr", "-importKey -c -p 1234 My \"" + Path.Combine(Pasta, "teste.pfx") + "\"");
            int porta = PortaLivre();
            new SefinStandin.Servidor(porta).Iniciar();
            Environment.SetEnvironmentVariable("NFSE_URL_BASE", "http://127.0.0.1:" + porta);
        }

        public static void Iniciar() { }

        public static void Executar(string programa, string argumentos)
        {
            using (var p = Process.Start(new ProcessStartInfo(programa, argumentos) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        public static int PortaLivre()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        /// <summary>Uma pasta principal nova, com as pastas que o ERP cria.</summary>
        public static string PastaPrincipal()
        {
            string pasta = Path.Combine(Path.GetTempPath(), "nfse" + Guid.NewGuid().ToString("N"));
            foreach (string sub in new[] { "gerados", "retornos" })
                Directory.CreateDirectory(Path.Combine(pasta, "nfseNacional", "arquivos", sub));
            return pasta;
        }

        /// <summary>Um DPS novo, ainda sem assinatura, emitido em 12/2026 pelo CNPJ de teste.</summary>
        public static string Dps(out string id, string chSubstda = null)
        {
            int n = Interlocked.Increment(ref ultimoDps);
            id = "DPS3550308" + "2" + Cnpj + "00001" + n.ToString("D15");
            string subst = chSubstda == null ? "" : "<subst><chSubstda>" + chSubstda + "</chSubstda><cMotivo>99</cMotivo><xMotivo>Outros</xMotivo></subst>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><DPS xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.00\"><infDPS Id=\"" + id
                 + "\"><tpAmb>2</tpAmb><dhEmi>2026-12-10T10:00:00-03:00</dhEmi><verAplic>1.0</verAplic><serie>1</serie><nDPS>" + n
                 + "</nDPS><dCompet>2026-12-10</dCompet><tpEmit>1</tpEmit><cLocEmi>3550308</cLocEmi>" + subst
                 + "<prest><CNPJ>" + Cnpj + "</CNPJ></prest></infDPS></DPS>";
        }

        /// <summary>
        /// Espera, noutra thread, que se abra uma janela do tipo dado, lê o seu texto e a fecha. Devolve
        /// null se nenhuma se abrir antes do cancelamento (ou de um minuto).
        /// </summary>
        public static Task<string> FecharJanela(string tipo, CancellationToken cancelar = default)
        {
            return Task.Run(() =>
            {
                for (var fim = DateTime.Now.AddMinutes(1); DateTime.Now < fim && !cancelar.IsCancellationRequested; Thread.Sleep(100))
                {
                    Form janela;
                    try { janela = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == tipo && f.Visible); }
                    catch (InvalidOperationException) { continue; }
                    if (janela == null)
                        continue;
                    string texto = null;
                    janela.Invoke(new Action(() =>
                    {
                        texto = janela is nfseNacional.frmMsg msg ? msg.txtMsg.Text
                              : janela.Text + ": " + janela.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(janela);
                        janela.Close();
                    }));
                    return texto;
                }
                return null;
            });
        }
    }
}
