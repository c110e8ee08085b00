/*
 * Creates an enveloped XAdES signature over a whole XML document with a certificate the user
 * picks. A working copy of the document, the XadesSignedXml signer and the chosen certificate live
 * in fields that PodpiszXml fills step by step: a reference to the whole document with
 * canonicalization and enveloped transforms, then the signing key, signature method and KeyInfo,
 * then the XAdES qualifying properties, and finally the computed signature appended to the copy's
 * root. Each PodpiszXml call replaces that state with a new copy and signer.
 */
using System;
using System.Linq;
using System.Xml;
using System.Windows;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

using Microsoft.Xades;
using XadesNetLib.Utils.Certificates;

namespace BeltaVo
{
    class ElectronicSignature
    {
        X509Certificate2 Certificate = null;
        X509Chain Chain = null;
        XadesSignedXml xadesSignedXml = null;
        X509Certificate2Collection certificates = null;

        private string certificateInfoIssued = null;
        private string certificateInfoIssuer = null;
        private string issuerSerial = null;
        private string issuerName = null;
        private string digestMethod = null;
        private string digestValue = null;
        /// <summary>
        /// Id given to the Signature element; the XAdES Target is built from it as #Signature, so
        /// the two always agree.
        /// </summary>
        private string signatureId = "Signature";
        private XmlDocument envelopedSignatureXmlDocument = null;

        public ElectronicSignature()
        {
            certificates = CertificatesHelper.GetCertificatesFrom(CertificateStore.MyStore);
        }

        public XmlDocument PodpiszXml(XmlDocument xmlToSign)
        {
            // Order matters: AddReference creates the signer the next steps fill in,
            // addCertificate sets the Certificate that addXades reads, and Sign needs the signing
            // key set by addCertificate.
            AddReference(xmlToSign);
            addCertificate();
            addXades();

            return Sign();
        }

        public void addXades() // Tworzy nowy XadesObject i dodaje do Signature.
        {
            try
            {
                xadesSignedXml.Signature.Id = signatureId;
                XadesObject xadesObject = new XadesObject();
                xadesObject.Id = "XadesObject";
                // Target points the qualifying properties at the signature by its Id and must
                // match the Id set above.
                xadesObject.QualifyingProperties.Target = "#" + signatureId;

                AddSignedSignatureProperties(xadesObject.QualifyingProperties.SignedProperties.SignedSignatureProperties,
                                            xadesObject.QualifyingProperties.SignedProperties.SignedDataObjectProperties,
                                            xadesObject.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties);

                xadesSignedXml.AddXadesObject(xadesObject);
            }
            catch (Exception)
            { }
        }

        public void addCertificate() // Wybranie właściwego certyfikatu
        {
            Certificate = Certificates.WybierzCertyfikat();

            if (Certificate != null)
            {
                // Revocation is not checked and no verification flags are relaxed, so Build
                // succeeds only if the chain otherwise validates up to a trusted root; the
                // 30-second timeout bounds any online retrieval.
                Chain = new X509Chain();
                Chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
                Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                Chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
                Chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

                if (Chain.Build(Certificate))
                {
                    certificateInfoIssued = Certificate.SubjectName.Name;
                    certificateInfoIssuer = Certificate.IssuerName.Name;
                    issuerSerial = Certificate.SerialNumber;

                    AddCertificateInfoToSignature();

                    issuerSerial = Certificate.SerialNumber;
                    issuerName = Certificate.IssuerName.Name;
                    digestMethod = SignedXml.XmlDsigSHA1Url;

                    digestValue = Certificate.Thumbprint;
                }
                else
                {
                    // After a failed build the certificate is dropped, so no signing key or
                    // KeyInfo is set.
                    Certificate = null;
                    Chain = null;
                }
            }
        }

        private void AddCertificateInfoToSignature()
        {
            // The cast requires an RSA private key exposed as RSACryptoServiceProvider; the same
            // key signs, and its public part goes into KeyInfo.
            RSACryptoServiceProvider rsaKey = (RSACryptoServiceProvider)Certificate.PrivateKey; /* Pobranie klucza prywatnego z certyfikatu*/
            xadesSignedXml.SigningKey = rsaKey;

            /* Dodanie właściwego algorytmu haszującego do certyfikatu */
            if (Certificate.SignatureAlgorithm.FriendlyName.Contains("sha512"))
            {
                // The method follows the certificate's own algorithm name by case-sensitive match:
                // sha512RSA selects RSA-SHA512 and sha256RSA RSA-SHA256, while names such as
                // sha384RSA or sha1RSA leave the method unset for SignedXml to choose.
                xadesSignedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA512Url;
            }
            else if (Certificate.SignatureAlgorithm.FriendlyName.Contains("sha256"))
            {
                xadesSignedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            }

            // KeyInfo carries both the certificate and the bare RSA public key.
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(Certificate));
            keyInfo.AddClause(new RSAKeyValue(rsaKey));
            xadesSignedXml.KeyInfo = keyInfo;
        }

        private void AddSignedSignatureProperties(SignedSignatureProperties signedSignatureProperties, SignedDataObjectProperties signedDataObjectProperties,
                                                    UnsignedSignatureProperties unsignedSignatureProperties)
        {
            Cert cert = new Cert();

            cert.IssuerSerial.X509IssuerName = Certificate.IssuerName.Name;
            cert.IssuerSerial.X509SerialNumber = Certificate.SerialNumber;
            // GetCertHash returns the SHA-1 hash of the certificate, so the digest method must
            // stay SHA-1 to describe that value.
            cert.CertDigest.DigestMethod.Algorithm = SignedXml.XmlDsigSHA1Url; // https://msdn.microsoft.com/pl-PL/library/system.security.cryptography.xml.signedxml.xmldsigsha1url(v=vs.110) 
            cert.CertDigest.DigestValue = Certificate.GetCertHash();

            /* Dodanie właściwości do podpisu */
            signedSignatureProperties.SigningCertificate.CertCollection.Add(cert);
            // Round-tripping through the sortable format drops fractions of a second, so
            // 10:15:30.482 becomes 10:15:30.
            signedSignatureProperties.SigningTime = DateTime.Parse(DateTime.Now.ToString("s"));
            signedSignatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied = true;

            /* Dodanie właściwości do "obiektu"*/
            DataObjectFormat dataObjectFormat = new DataObjectFormat();
            dataObjectFormat.Description = "";
            dataObjectFormat.MimeType = "text/xml";
            dataObjectFormat.ObjectReferenceAttribute = "Opis formatu dokumentu oraz jego pełna nazwa";
            signedDataObjectProperties.DataObjectFormatCollection.Add(dataObjectFormat);
        }

        private XmlDocument Sign()
        {
            try
            {
                /* Obliczenie podpisu */
                xadesSignedXml.ComputeSignature();

                /* Dodać odwołanie do wartości podpisu do podpisu */
                xadesSignedXml.SignatureValueId = "SignatureValuedId";

                return ShowSignature();
            }
            catch (Exception)
            {
                // Any failure while computing or embedding the signature surfaces as this
                // ArgumentException, without the original exception attached.
                throw new ArgumentException("Nastąpił błąd podczas podpisywania dokumentu", "Błąd podpisu elektronicznego.");
            }
        }

        private XmlDocument ShowSignature()
        {
            /* Osadzenie podpisu w plik */
            envelopedSignatureXmlDocument.DocumentElement.AppendChild(envelopedSignatureXmlDocument.ImportNode(xadesSignedXml.GetXml(), true));

            /* Pobranie fragmentu zawierajacego podpis */
            XmlElement signatureXmlElement = envelopedSignatureXmlDocument.DocumentElement;

            /* Utworzenie właściwej sekcja xml do wyświetlenia*/
            XmlDocument signatureXmlDocument = new XmlDocument();
            // PreserveWhitespace keeps the reloaded text identical to what was digested, since
            // reformatting would invalidate the signature.
            signatureXmlDocument.PreserveWhitespace = true;
            // Only the root element is reloaded, so the returned document has no XML declaration
            // and no nodes outside the root.
            signatureXmlDocument.LoadXml(signatureXmlElement.OuterXml);

            return signatureXmlDocument;
        }

        private void AddReference(XmlDocument xmlToSign) // Wczytanie XML i odwołanie do niego
        {
            Reference reference = new Reference();

            /* Konwersja XMLa na właściwy typ */
            envelopedSignatureXmlDocument = new XmlDocument();
            // Loading a copy through OuterXml leaves the caller's document untouched; the
            // signature is appended only to this copy.
            envelopedSignatureXmlDocument.PreserveWhitespace = true;
            envelopedSignatureXmlDocument.LoadXml(xmlToSign.OuterXml);
            //                      SigningKey from SignedXML obliczanie podpisu musi mieć aktualną wartość (obecnie jest NULL), klucz jest przypisywany później

            xadesSignedXml = new XadesSignedXml(envelopedSignatureXmlDocument);
            reference.Uri = "";

            XmlDsigC14NTransform xmlDsigC14NTransform = new XmlDsigC14NTransform(); /* Podpisana część podlega kanonikalizacji XML */
            reference.AddTransform(xmlDsigC14NTransform);

            // The enveloped transform drops the Signature element before digesting, which is
            // required because ShowSignature appends that element inside the signed root.
            XmlDsigEnvelopedSignatureTransform xmlDsigEnvelopedSignatureTransform = new XmlDsigEnvelopedSignatureTransform(); /* Oznaczenie podpisu jako umieszczonego w dokumencie */
            reference.AddTransform(xmlDsigEnvelopedSignatureTransform);

            xadesSignedXml.AddReference(reference);
        }
    }
}
