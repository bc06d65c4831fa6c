using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using NFSeInterop;
using Xunit;

namespace NfseNacional.Tests
{
    public class NfseNacionalTests
    {
        readonly NFSeInterop.NfseNacional nfse = new NFSeInterop.NfseNacional();

        /// <summary>
        /// Ambiente.Iniciar is empty; calling it forces Ambiente's static constructor to run, which
        /// installs the certificate, starts the server and sets NFSE_URL_BASE before the client is
        /// used.
        /// </summary>
        public NfseNacionalTests() { Ambiente.Iniciar(); }

        // Lê o campo da resposta como JSON: uma resposta que não é JSON válido faz o teste falhar.
        static string Campo(string json, string campo) => Convert.ToString(((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json))[campo]);

        string Emitir(out string idDps)
        {
            string resposta = nfse.EnviarDPS(Ambiente.Dps(out idDps), Ambiente.Thumbprint, "2");
            Assert.Equal("201", Campo(resposta, "status"));
            return Campo(resposta, "chaveAcesso");
        }

        [Fact]
        public void DecodificarNFSeXml_devolve_o_xml_ou_o_erro()
        {
            string xml = "<NFSe><infNFSe Id=\"NFS1\"><xNome>Serviço</xNome></infNFSe></NFSe>";
            var ms = new MemoryStream();
            using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                gzip.Write(Encoding.UTF8.GetBytes(xml), 0, Encoding.UTF8.GetByteCount(xml));

            // The base64 of the gzipped UTF-8 bytes must decode back to the same text, including
            // the ç.
            Assert.Equal(xml, nfse.DecodificarNFSeXml(Convert.ToBase64String(ms.ToArray())));
            Assert.StartsWith("{\"erro\":\"Falha ao decodificar: ", nfse.DecodificarNFSeXml("não é base64"));
        }

        [Fact]
        public void EnviarDPS_emite_a_NFSe_e_rejeita_o_mesmo_DPS()
        {
            string dps = Ambiente.Dps(out _);
            string resposta = nfse.EnviarDPS(dps, Ambiente.Thumbprint, "2");
            string chave = Campo(resposta, "chaveAcesso");

            Assert.Equal("201", Campo(resposta, "status"));
            Assert.Equal("100", Campo(resposta, "cStat"));
            Assert.Matches("^3550308221234567800019500000000\\d{19}$", chave);
            Assert.Equal(chave.Substring(23, 13).TrimStart('0'), Campo(resposta, "nNFSe"));

            string rejeicao = nfse.EnviarDPS(dps, Ambiente.Thumbprint, "2");
            Assert.Equal("400", Campo(rejeicao, "status"));
            Assert.Equal("E0014", Campo(rejeicao, "codigo"));
            Assert.Contains("já utilizado", Campo(rejeicao, "descricao"));
        }

        [Fact]
        public void ConsultarDPS_devolve_a_chave_ou_o_erro_do_servico()
        {
            string chave = Emitir(out string idDps);

            // This response names the field ChaveAcesso, with a capital C.
            Assert.Equal(chave, Campo(nfse.ConsultarDPS(idDps, Ambiente.Thumbprint, "2"), "ChaveAcesso"));
            string erro = nfse.ConsultarDPS("DPS0", Ambiente.Thumbprint, "2");
            Assert.Equal("400", Campo(erro, "status"));
            Assert.Equal("E404", Campo(erro, "codigo"));
            Assert.StartsWith("Não foi gerada NFS-e", Campo(erro, "descricao"));
        }

        [Fact]
        public void ConsultarNFSe_devolve_numero_e_situacao()
        {
            string chave = Emitir(out _);
            string resposta = nfse.ConsultarNFSe(chave, Ambiente.Thumbprint, "2");

            Assert.Equal("200", Campo(resposta, "status"));
            Assert.Equal(chave.Substring(23, 13).TrimStart('0'), Campo(resposta, "nNFSe"));
            Assert.Equal("100", Campo(resposta, "cStat"));
        }

        [Fact]
        public void EnviarCancelamento_e_ConsultarCancelamento()
        {
            string chave = Emitir(out _);
            Assert.Equal("404", Campo(nfse.ConsultarCancelamento(chave, Ambiente.Thumbprint, "2"), "status"));

            string resposta = nfse.EnviarCancelamento(chave, Ambiente.Thumbprint, "2", "1", "Erro na emissão", "1.0");
            Assert.Equal("201", Campo(resposta, "status"));
            Assert.NotEmpty(Campo(resposta, "dhProc"));
            // The response must carry the event XML with the motive code and text that were sent.
            Assert.Contains("<cMotivo>1</cMotivo><xMotivo>Erro na emissão</xMotivo>", resposta);

            string consulta = nfse.ConsultarCancelamento(chave, Ambiente.Thumbprint, "2");
            Assert.Equal("200", Campo(consulta, "status"));
            Assert.Equal(chave, Campo(consulta, "ChaveAcesso"));
        }

        [Fact]
        public void Certificado_que_nenhum_repositorio_tem()
        {
            // No store has a certificate with thumbprint 00, so the client answers with its own
            // error JSON.
            Assert.Equal("{\"erro\":\"Certificado não encontrado\"}", nfse.ConsultarNFSe("1", "00", "2"));
            Assert.Contains("Certificado não encontrado", Campo(nfse.EnviarDPS(Ambiente.Dps(out _), "00", "2"), "mensagem"));
        }
    }
}
