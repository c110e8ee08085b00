// Stand-in for XadesNetLib.Utils.Certificates (no NuGet package serves it): only the call
// that ElectronicSignature and ConnectionToRestService make.
using System.Security.Cryptography.X509Certificates;

namespace XadesNetLib.Utils.Certificates
{
    public enum CertificateStore
    {
        MyStore
    }

    public static class CertificatesHelper
    {
        /// <summary>
        /// Certificates of the current user's personal store.
        /// </summary>
        public static X509Certificate2Collection GetCertificatesFrom(CertificateStore store)
        {
            X509Store magazyn = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            magazyn.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection certyfikaty = magazyn.Certificates;
            magazyn.Close();
            return certyfikaty;
        }
    }
}
