/*
 * Plain property holder for a processing reply: environment, version, offset-aware time, IdDps,
 * access key, NFSe XML as gzip plus Base64 (readable back through DescomprimirGzipBase64) and a
 * list of Alerta.
 */
using System;
using System.Collections.Generic;

namespace nfseNacional
{
    public class RetornoProcessamento
    {
        public int TipoAmbiente { get; set; }
        public string VersaoAplicativo { get; set; }
        public DateTimeOffset DataHoraProcessamento { get; set; }
        public string IdDps { get; set; }
        public string ChaveAcesso { get; set; }
        public string NfseXmlGZipB64 { get; set; }
        public List<Alerta> Alertas { get; set; }
    }
}
