using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MimeKit;
using nfseNacional;
using Xunit;

namespace NfseNacional.Tests
{
    public class EmailTests : IDisposable
    {
        readonly string caixa = Ambiente.PastaPrincipal();
        readonly int porta = Ambiente.PortaLivre();
        readonly Process smtp;

        public EmailTests()
        {
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(Ambiente.Pasta, "smtp_standin.py")}\" {porta} erp@teste.com.br segredo \"{caixa}\"") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, until the port accepts a connection; if it
            // never does, the constructor returns anyway and the sends then fail.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                try { new TcpClient("127.0.0.1", porta).Close(); return; } catch (SocketException) { }
        }

        public void Dispose() => smtp.Kill();

        string Enviar(string destinos, string senha, string anexos)
        {
            // The watcher starts before the call, so it is already polling if EnviaEmail blocks on
            // its message box.
            var caixaDeMensagem = Ambiente.FecharJanela("MessageBoxForm");
            new nfseNacionalCsharp().EnviaEmail("Filial Teste", destinos, "NFS-e 42", "<p>Segue a <b>NFS-e</b></p>", "127.0.0.1", "erp@teste.com.br", senha, porta, anexos);
            return caixaDeMensagem.Result;
        }

        string[] Recebidas() => Directory.GetFiles(caixa, "*.eml");

        [Fact]
        public void EnviaEmail_com_dois_destinos_e_um_anexo()
        {
            string anexo = Path.Combine(caixa, "nfse.xml");
            File.WriteAllText(anexo, "<NFSe/>");

            // The second address is expected back in lower case, and the box text is the window
            // title and message joined by a colon.
            Assert.Equal("Envio de emails: Email enviado com sucesso", Enviar("cliente@teste.com.br;Contador@Teste.com.br", "segredo", anexo));
            var mensagem = MimeMessage.Load(Recebidas().Single());
            Assert.Equal(new[] { "cliente@teste.com.br", "contador@teste.com.br" }, mensagem.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("NFS-e 42", mensagem.Subject);
            Assert.Equal("<p>Segue a <b>NFS-e</b></p>", mensagem.HtmlBody);
            var parte = (MimePart)mensagem.Attachments.Single();
            Assert.Equal("nfse.xml", parte.FileName);
            var conteudo = new MemoryStream();
            parte.Content.DecodeTo(conteudo);
            Assert.Equal("<NFSe/>", System.Text.Encoding.UTF8.GetString(conteudo.ToArray()));
        }

        [Fact]
        public void EnviaEmail_falha_com_senha_errada_ou_destino_vazio()
        {
            Assert.StartsWith("Envio de emails: Falha ao enviar e-mail", Enviar("cliente@teste.com.br", "errada", ""));
            Assert.StartsWith("Envio de emails: Falha ao enviar e-mail", Enviar("cliente@teste.com.br;", "segredo", ""));
            Assert.Empty(Recebidas());
        }
    }
}
