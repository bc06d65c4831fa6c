/*
 * Plain property holders: Evento carries one event's access key, type, request number, receipt
 * time and XML text, and RetornoConsultarEvento wraps a list of them with environment, version,
 * processing time and an Erro.
 */
using System;
using System.Collections.Generic;

namespace nfseNacional
{
    public class Evento
    {
        public string chaveAcesso { get; set; }
        public int tipoEvento { get; set; }
        public int numeroPedidoRegistroEvento { get; set; }
        public DateTime dataHoraRecebimento { get; set; }
        public string arquivoXml { get; set; }
    }

    public class RetornoConsultarEvento
    {
        public DateTime dataHoraProcessamento { get; set; }
        public int tipoAmbiente { get; set; }
        public string versaoAplicativo { get; set; }
        public List<Evento> eventos { get; set; }
        public Erro erro { get; set; }
    }
}
