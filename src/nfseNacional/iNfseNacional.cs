/*
 * Declares the ten members that COM clients of nfseNacional call. Because the interface is dual,
 * clients reach them both through the vtable and by name through IDispatch. Most members return a
 * string, ValidarArquivoXML returns a bool, and EnviaEmail returns nothing.
 */
using System;
using System.Runtime.InteropServices;

namespace nfseNacional
{
    /// <summary>
    /// Interface COM de nfseNacionalCsharp: os clientes COM se ligam a esta vtable, então mantenha
    /// o GUID, a ordem e as assinaturas dos métodos.
    /// </summary>
    [ComVisible(true)]
    [Guid("6B1F3E52-9C4D-4A7E-8F21-3D5A0C7B9E14")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface iNfseNacional
    {
        /// <summary>
        /// With no return value, the outcome is shown to the user; the tests read it from a message
        /// box titled Envio de emails.
        /// </summary>
        void EnviaEmail(string FilialNome, string emailDest, string assunto, string msg, string Host, string Usuario, string Senha, int Porta, string Anexos);
        string nfseConsultaChaveAcesso(int tpAmb, string ChaveNFSE, string noSerieCert);
        string ChaveAcessoNFSe(string cMunicipio, int Ambiente, string cnpjEmissor, int nDFSe, int AnoMes);
        string nfseEnviarXML(int tpAmb, string pathPrincipal, string noSerieCert, string nDFSe);
        string nfseConsultar(int tpAmb, string noSerieCert, string chaveAcesso, string evento, string seqEvento);
        string nfseCancelar(int tpAmb, string pathPrincipal, string noSerieCert, string chaveAcesso);
        string nfseSubstituir(int tpAmb, string pathPrincipal, string noSerieCert, string chaveAcesso);
        string nfseDanfe(int tpAmb, string pathPrincipal, string noSerieCert, string chaveDFSE);
        bool ValidarArquivoXML(string pathPrincipal, string pathXML, string pathSchema);
        string AssinarArquivoXML(string pathPrincipal, string pathArquivo, string noSerieCert, string tagURI, string nDFSe);
    }
}
