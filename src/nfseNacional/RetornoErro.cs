/*
 * Erro holds a code and description pair; RetornoErro pairs one Erro with environment type and
 * processing time, and RetornoConsultarEvento reuses Erro.
 */
using System;

namespace nfseNacional
{
    public class Erro
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class RetornoErro
    {
        public int tipoAmbiente { get; set; }
        public DateTime dataHoraProcessamento { get; set; }
        public Erro erro { get; set; }
    }   
}
