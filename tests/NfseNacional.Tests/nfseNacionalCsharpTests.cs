/*
 * Runs nfseNacionalCsharp end to end: access key building, signing, sending a DPS, lookups,
 * cancelling, substituting and fetching the PDF. Each test writes its input XML under
 * nfseNacional\arquivos\gerados and checks either the returned file path or a "status||detail"
 * string. Sending returns "200||" followed by the path of the saved file, and the Id of its first
 * child element is "NFS" plus the 50-digit key. Emitir chains these steps, so later tests start
 * from a freshly issued note.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using nfseNacional;
using Xunit;

namespace NfseNacional.Tests
{
    public class nfseNacionalCsharpTests
    {
        readonly nfseNacionalCsharp nfse = new nfseNacionalCsharp();
        readonly string pasta = Ambiente.PastaPrincipal();
        /// <summary>
        /// Signed and processed files land in a folder named by month then four-digit year.
        /// </summary>
        static string Mes => DateTime.Now.ToString("MMyyyy");

        public nfseNacionalCsharpTests() { Ambiente.Iniciar(); }

        // Os caminhos como o ERP os escreve, com barras invertidas.
        string Arquivo(string relativo) => pasta + @"\nfseNacional\arquivos\" + relativo;

        /// <summary>
        /// Matches on local name only, so the namespace is ignored; throws if no element has that
        /// name.
        /// </summary>
        static string Elemento(string arquivo, string nome) => XDocument.Load(arquivo).Descendants().First(e => e.Name.LocalName == nome).Value;

        // O Id do infNFSe ou do infEvento do arquivo salvo.
        static string Id(string arquivo) => XDocument.Load(arquivo).Root.Elements().First().Attribute("Id").Value;

        // Grava um DPS em gerados, emite-o e devolve a chave da NFS-e.
        string Emitir(string nome)
        {
            File.WriteAllText(Arquivo(@"gerados\" + nome + ".xml"), Ambiente.Dps(out _));
            string resposta = nfse.nfseEnviarXML(2, pasta, Ambiente.NroSerie, nome);
            Assert.StartsWith("200||", resposta);
            // Substring(5) strips "200||" to get the path, and Substring(3) strips "NFS" from the
            // Id.
            return Id(resposta.Substring(5)).Substring(3);
        }

        [Fact]
        public void ChaveAcessoNFSe_de_CNPJ_e_de_CPF()
        {
            // After "NFS" the key holds the seven-digit municipality code, the second argument, a
            // 2 for a CNPJ or a 1 for a CPF, the document padded to 14 digits, the number padded
            // to 13, the four-digit period and ten more digits; the CPF case shows the left zero
            // padding.
            Assert.Equal("NFS35503082212345678000195000000000004226120000000423", nfse.ChaveAcessoNFSe("3550308", 2, "12345678000195", 42, 2612));
            Assert.Equal("NFS35503082100012345678909000000000000726010000000079", nfse.ChaveAcessoNFSe("3550308", 2, "12345678909", 7, 2601));
        }

        [Fact]
        public void AssinarArquivoXML_assina_ou_diz_o_motivo()
        {
            File.WriteAllText(Arquivo(@"gerados\dps.xml"), Ambiente.Dps(out string id));

            string assinado = nfse.AssinarArquivoXML(pasta, Arquivo(@"gerados\dps.xml"), Ambiente.NroSerie, "infDPS", "1");
            Assert.Equal(Arquivo(@"assinados\" + Mes + @"\dps-assinado.xml"), assinado);
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(assinado);
            var signed = new SignedXml(doc);
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // The reference must point at the DPS Id, so the signature covers infDPS.
            Assert.Equal("#" + id, ((Reference)signed.SignedInfo.References[0]).Uri);
            // CheckSignature without arguments verifies with the key info carried inside the
            // signature.
            Assert.True(signed.CheckSignature());

            // Serial number "00" matches no usable certificate, so a message comes back instead of
            // a path.
            Assert.Equal("Certificado não encontrado ou sem chave privada.", nfse.AssinarArquivoXML(pasta, Arquivo(@"gerados\dps.xml"), "00", "infDPS", "1"));
        }

        [Fact]
        public void nfseEnviarXML_salva_a_NFSe_com_a_chave_da_DPS()
        {
            File.WriteAllText(Arquivo(@"gerados\7.xml"), Ambiente.Dps(out _));

            string resposta = nfse.nfseEnviarXML(2, pasta, Ambiente.NroSerie, "7");
            Assert.Equal("200||" + Arquivo(@"procNFSe\" + Mes + @"\7-procNFSe.xml"), resposta);
            string proc = resposta.Substring(5);
            int nDFSe = int.Parse(Elemento(proc, "nDFSe"));
            // The saved Id must equal the key rebuilt from the issuer, the nDFSe number in the
            // file and the period.
            Assert.Equal(nfse.ChaveAcessoNFSe("3550308", 2, Ambiente.Cnpj, nDFSe, 2612), Id(proc));

            // No gerados\8.xml was written, so sending reports the missing file.
            Assert.StartsWith("erro||Arquivo inexistente!", nfse.nfseEnviarXML(2, pasta, Ambiente.NroSerie, "8"));
        }

        [Fact]
        public void nfseConsultaChaveAcesso_pelo_Id_da_DPS()
        {
            File.WriteAllText(Arquivo(@"gerados\1.xml"), Ambiente.Dps(out string id));
            string proc = nfse.nfseEnviarXML(2, pasta, Ambiente.NroSerie, "1").Substring(5);

            Assert.Equal("200||" + Id(proc).Substring(3), nfse.nfseConsultaChaveAcesso(2, id, Ambiente.NroSerie));
            // An unknown DPS identifier yields 404 rather than an exception.
            Assert.Equal("404||Não foi gerada uma NFS-e com o identificador de DPS informado.", nfse.nfseConsultaChaveAcesso(2, "DPS0", Ambiente.NroSerie));
        }

        [Fact]
        public void nfseConsultar_NFSe_evento_e_chave_invalida()
        {
            string chave = Emitir("1");

            // Characters 23 to 35 of the key are the zero-padded number, so trimming zeros must
            // give the value reported after status 100.
            Assert.Equal("200||100||" + chave.Substring(23, 13).TrimStart('0'), nfse.nfseConsultar(2, Ambiente.NroSerie, chave, "", ""));
            // Before any cancellation the event query answers 401.
            Assert.Equal("401||Evento de Cancelamento não localizado.", nfse.nfseConsultar(2, Ambiente.NroSerie, chave, "101101", "1"));
            Assert.Equal("BadRequest||Chave de acesso inválida: deve ter 50 dígitos.", nfse.nfseConsultar(2, Ambiente.NroSerie, "123", "101101", "1"));
        }

        [Fact]
        public void nfseCancelar_registra_o_evento_uma_vez()
        {
            string chave = Emitir("1");
            // The cancel request is read from gerados\NFS<key>-cancel.xml; its Id is "PRE" plus
            // the key plus event code 101101.
            File.WriteAllText(Arquivo(@"gerados\NFS" + chave + "-cancel.xml"),
                "<pedRegEvento xmlns=\"http://www.sped.fazenda.gov.br/nfse\" versao=\"1.01\"><infPedReg Id=\"PRE" + chave + "101101\"><tpAmb>2</tpAmb>"
                + "<verAplic>1.0</verAplic><dhEvento>2026-12-10T11:00:00-03:00</dhEvento><CNPJAutor>" + Ambiente.Cnpj + "</CNPJAutor><chNFSe>" + chave
                + "</chNFSe><e101101><xDesc>Cancelamento de NFS-e</xDesc><cMotivo>1</cMotivo><xMotivo>Erro na emissão</xMotivo></e101101></infPedReg></pedRegEvento>");

            string resposta = nfse.nfseCancelar(2, pasta, Ambiente.NroSerie, chave);
            Assert.Equal("200||" + Arquivo(@"procNFSe\" + Mes + @"\Cancelamento-NFS" + chave + "-procEventoNFSe.xml"), resposta);
            // The registered event Id is "EVT", the key, the event code and three more digits.
            Assert.Equal("EVT" + chave + "101101001", Id(resposta.Substring(5)));
            Assert.Equal("201||Cancelamento de NFS-e||1||Erro na emissão", nfse.nfseConsultar(2, Ambiente.NroSerie, chave, "101101", "1"));

            // A second cancellation of the same note must be refused with a "já registrado"
            // message.
            string segunda = nfse.nfseCancelar(2, pasta, Ambiente.NroSerie, chave);
            Assert.StartsWith("erro||", segunda);
            Assert.Contains("já registrado", segunda);
        }

        [Fact]
        public void nfseSubstituir_emite_a_substituta()
        {
            string chave = Emitir("1");
            // The substitute DPS is built with the replaced key and read from
            // gerados\NFS<key>-subst.xml.
            File.WriteAllText(Arquivo(@"gerados\NFS" + chave + "-subst.xml"), Ambiente.Dps(out _, chave));

            string resposta = nfse.nfseSubstituir(2, pasta, Ambiente.NroSerie, chave);
            Assert.Equal("200||" + Arquivo(@"procNFSe\" + Mes + @"\Substituicao-NFS" + chave + "-procEventoNFSe.xml"), resposta);
            Assert.Equal(chave, Elemento(resposta.Substring(5), "chSubstda"));
            string nova = Id(resposta.Substring(5)).Substring(3);
            // The new note must report status 101, where the note from Emitir reported 100.
            Assert.Equal("200||101||" + nova.Substring(23, 13).TrimStart('0'), nfse.nfseConsultar(2, Ambiente.NroSerie, nova, "", ""));
        }

        [Fact]
        public void nfseDanfe_salva_o_PDF_ou_avisa_a_falha()
        {
            string chave = Emitir("1");

            string pdf = nfse.nfseDanfe(2, pasta, Ambiente.NroSerie, chave);
            // The PDF goes into arquivos\PDF with no month subfolder.
            Assert.Equal(Arquivo(@"PDF\" + chave + ".pdf"), pdf);
            string conteudo = File.ReadAllText(pdf);
            Assert.StartsWith("%PDF-", conteudo);
            Assert.Contains(chave, conteudo);

            var caixa = Ambiente.FecharJanela("MessageBoxForm");
            // Changing the last digit gives a key the service does not find, so an empty string
            // comes back and a message box shows the status.
            Assert.Equal("", nfse.nfseDanfe(2, pasta, Ambiente.NroSerie, chave.Substring(0, 49) + "0"));
            Assert.Equal("Falha ao emitir PDF.: NotFound", caixa.Result);
        }
    }
}
