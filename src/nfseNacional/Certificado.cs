using System.Security.Cryptography.X509Certificates;

namespace NFe.Certificado
{
    public class Certificado
    {
        /// <summary>
        /// Procura no repositório My (CurrentUser, depois LocalMachine) o certificado com este
        /// número de série. Devolve null quando não há nenhum.
        /// </summary>
        public X509Certificate2 BuscaNroSerie(string nroSerie)
        {
            if (nroSerie == null)
                return null;
            string normalizado = nroSerie.Trim().Replace(" ", "").ToUpperInvariant();

            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using (var store = new X509Store(StoreName.My, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var certs = store.Certificates.Find(X509FindType.FindBySerialNumber, normalizado, false);
                    if (certs.Count > 0) return certs[0];
                }
            }

            return null;
        }
    }
}
