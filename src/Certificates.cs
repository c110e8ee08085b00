/*
 * Lets the user pick one currently valid certificate from the current user's personal store
 * through the standard Windows selection dialog.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace BeltaVo
{
    class Certificates
    {
        public static X509Certificate2 WybierzCertyfikat()
        {
            X509Store magazynCertyfikatow = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly makes Open fail rather than create the store when it does not
            // exist.
            magazynCertyfikatow.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection kolekcjaCertyfikatow = magazynCertyfikatow.Certificates;
            // Keeps only certificates whose validity period covers the present moment; false means
            // no chain or trust check is made.
            X509Certificate2Collection validCertificates = kolekcjaCertyfikatow.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
            X509Certificate2Collection certificateSelected = X509Certificate2UI.SelectFromCollection(validCertificates, "Wybór certyfikatu", "Wybierz certyfikat z listy poniżej", X509SelectionFlag.SingleSelection);
            magazynCertyfikatow.Close();

            // A cancelled dialog or an empty list yields null, which callers must handle.
            if (certificateSelected.Count == 0)
            {
                return null;
            }

            return certificateSelected[0];
        }
    }
}
