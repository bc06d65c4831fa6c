/*
 * Exposes a COM-visible dual interface: every method takes and returns plain strings, so COM
 * callers can bind either early through the vtable or late through IDispatch.
 */
using System;
using System.Runtime.InteropServices;

namespace NFSeInterop {

    /// <summary>
    /// The fixed GUID and the method order form the COM contract, so changing either breaks clients
    /// already compiled against this interface.
    /// </summary>
    [ComVisible(true)]
    [Guid("47E0D95A-36FA-4BB0-B65E-991CBB0C49D4")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface INfseNacional {
        string EnviarDPS(string xmlEnviarDPS, string thumbprint, string ambiente);
        string ConsultarDPS(string idDps, string thumbprint, string ambiente);
        string ConsultarNFSe(string chave, string thumbprint, string ambiente);
        string DecodificarNFSeXml(string nfseXmlGZipB64);
        string EnviarCancelamento(string chave, string thumbprint, string ambiente, string cMotivo, string xMotivo, string cVersão);
        string ConsultarCancelamento(string chave, string thumbprint, string ambiente);
    }

}
