/*
 * Plain property holders with no logic: access-key lookup data with environment, version and
 * processing time, and an Alerta code/description pair that RetornoProcessamento lists.
 */
using System;

namespace nfseNacional
{
    public class RetornoConsultaChaveAcesso
    {
        public int tipoAmbiente { get; set; }
        public string versaoAplicativo { get; set; }
        public DateTime dataHoraProcessamento { get; set; }
        public string chaveAcesso { get; set; }
    }

    public class Alerta
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }

}
