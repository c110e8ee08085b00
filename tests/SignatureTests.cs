/*
 * Checks XML signing end to end. An upload request document is built, signed through
 * ElectronicSignature.PodpiszXml while Helpers.AnswerWindows handles the certificate picker, then
 * verified with SignedXml for RSA-SHA256, the certificate subject, and XAdES properties bound to
 * the signature. Changing signed content must make verification fail. Declining the picker must
 * throw ArgumentException.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace BeltaVo.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// Builds a request with one archive part and copies it into an XmlDocument, because
        /// SignedXml works on XmlDocument rather than XDocument.
        /// </summary>
        private static XmlDocument InitUpload()
        {
            var parts = new List<AES256> { new AES256 { fileName = "a-000.xml.zip", fileSize = "16", MD5 = "md5a" } };
            var kod = new SystemCode { Value = "JPK_VAT", Code = "JPK_VAT (3)", SchemaVersion = "1-1" };
            XDocument xml = new PrepareDocument().UtworzXmlZadania("klucz", kod, "a.xml", "skrot", "100", parts, "iv", "JPK");
            var document = new XmlDocument();
            document.Load(xml.CreateReader());
            return document;
        }

        private static SignedXml Load(XmlDocument document)
        {
            var signedXml = new SignedXml(document);
            // Single() makes the test fail if the signer left zero or several Signature elements.
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Cast<XmlNode>().Single());
            return signedXml;
        }

        [Fact]
        public void PodpiszXml_SignsWithThePickedCertificateAndXadesProperties()
        {
            XmlDocument signed = null;
            List<string> windows = Helpers.AnswerWindows(() => signed = new ElectronicSignature().PodpiszXml(InitUpload()));

            Assert.Equal(new[] { "Wybór certyfikatu" }, windows);
            SignedXml signedXml = Load(signed);
            Assert.True(signedXml.CheckSignature());
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", signedXml.SignedInfo.SignatureMethod);
            Assert.Contains("CN=Podpis testowy BeltaVo", signedXml.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates.Cast<X509Certificate2>().Single().Subject);

            var ns = new XmlNamespaceManager(signed.NameTable);
            ns.AddNamespace("xades", "http://uri.etsi.org/01903/v1.3.2#");
            var properties = (XmlElement)signed.SelectSingleNode("//xades:SignedProperties", ns);
            Assert.NotNull(properties.SelectSingleNode("xades:SignedSignatureProperties/xades:SigningTime", ns));
            Assert.NotNull(properties.SelectSingleNode(".//xades:CertDigest", ns));
            // The SignedProperties Id must appear among the signed references, so the XAdES
            // properties are themselves covered by the signature.
            Assert.Contains(signedXml.SignedInfo.References.Cast<Reference>(), r => r.Uri == "#" + properties.GetAttribute("Id"));
            var signature = (XmlElement)signed.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            Assert.NotEmpty(signature.GetAttribute("Id"));
            // QualifyingProperties must point back at the Signature element's Id, linking the
            // XAdES block to this signature.
            Assert.Equal("#" + signature.GetAttribute("Id"), ((XmlElement)signed.SelectSingleNode("//xades:QualifyingProperties", ns)).GetAttribute("Target"));

            // Editing FileName after signing and re-reading the signature must break verification,
            // which shows the request content is signed.
            XmlNode fileName = signed.GetElementsByTagName("FileName")[0];
            fileName.InnerText = "b.xml";
            Assert.False(Load(signed).CheckSignature());
        }

        [Fact]
        public void PodpiszXml_CancelledPickerThrowsArgumentException()
        {
            // The assertion runs inside the callback with the picker declined.
            Helpers.AnswerWindows(() => Assert.Throws<System.ArgumentException>(() => new ElectronicSignature().PodpiszXml(InitUpload())), accept: false);
        }
    }
}
