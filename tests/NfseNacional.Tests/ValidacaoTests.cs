/*
 * Checks ValidarArquivoXML against the schema files copied from the build output into the working
 * folder. It covers a valid DPS, the same DPS without its verAplic element, a folder that received
 * no schemas, and a truncated file. Message windows named "frmMsg" are watched by
 * Ambiente.FecharJanela, whose task result holds the text that was shown.
 */
using System.IO;
using System.Threading;
using nfseNacional;
using Xunit;

namespace NfseNacional.Tests
{
    public class ValidacaoTests
    {
        readonly nfseNacionalCsharp nfse = new nfseNacionalCsharp();

        public ValidacaoTests() { Ambiente.Iniciar(); }

        [Fact]
        public void ValidarArquivoXML_com_os_schemas_da_build()
        {
            string pasta = Ambiente.PastaPrincipal();
            // ValidarArquivoXML is given this folder and must find the XSD files under
            // nfseNacional\schemas inside it.
            Directory.CreateDirectory(Path.Combine(pasta, "nfseNacional", "schemas"));
            foreach (string xsd in Directory.GetFiles(Path.Combine(Ambiente.Pasta, "nfseNacional", "schemas")))
                File.Copy(xsd, Path.Combine(pasta, "nfseNacional", "schemas", Path.GetFileName(xsd)));
            string bom = Path.Combine(pasta, "bom.xml"), ruim = Path.Combine(pasta, "ruim.xml");
            File.WriteAllText(bom, Ambiente.Dps(out _));
            // Deleting the verAplic element keeps the XML well formed but breaks the schema.
            File.WriteAllText(ruim, File.ReadAllText(bom).Replace("<verAplic>1.0</verAplic>", ""));

            // Espera-se a janela com .Result, não com await: depois de um ShowDialog o contexto de sincronização
            // desta thread é o do Windows Forms, que já não tem laço de mensagens, e o await não voltaria.
            var cancelar = new CancellationTokenSource();
            // A valid file is expected to open no window, so the watcher is cancelled and its
            // result must be null.
            var janela = Ambiente.FecharJanela("frmMsg", cancelar.Token);
            Assert.True(nfse.ValidarArquivoXML(pasta, bom, ""));
            cancelar.Cancel();
            Assert.Null(janela.Result);

            janela = Ambiente.FecharJanela("frmMsg");
            Assert.False(nfse.ValidarArquivoXML(pasta, ruim, ""));
            string relatorio = janela.Result;
            Assert.StartsWith("* [ERRO] Linha: 1", relatorio);
            Assert.Contains("'verAplic'", relatorio);

            // A fresh PastaPrincipal folder got no schema copies, so validation must fail there.
            Assert.False(nfse.ValidarArquivoXML(Ambiente.PastaPrincipal(), bom, ""));

            string cortado = Path.Combine(pasta, "cortado.xml");
            // Keeping only the first half leaves malformed XML, and a parse failure must also
            // return false.
            File.WriteAllText(cortado, File.ReadAllText(bom).Remove(File.ReadAllText(bom).Length / 2));
            Assert.False(nfse.ValidarArquivoXML(pasta, cortado, ""));
        }
    }
}
