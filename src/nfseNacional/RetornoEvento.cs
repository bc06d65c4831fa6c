/*
 * Plain property holder with environment, version, an offset-aware processing time and event XML
 * text whose name marks it as gzip plus Base64.
 */
using System;

namespace nfseNacional
{
    public class RetornoEvento
    {      
        public int TipoAmbiente { get; set; }       
        public string VersaoAplicativo { get; set; }
        public DateTimeOffset DataHoraProcessamento { get; set; }        
        public string eventoXmlGZipB64 { get; set; }
    }
}
