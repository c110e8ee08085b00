/*
 * Unit tests for the steps that prepare a JPK document: zipping, cutting into parts, building the
 * request XML, AES encryption with the key wrapped for the gateway certificate, hashing, reading
 * the form code and writing status reports. Each test writes its files into a new temp folder
 * through Helpers. Tests that need a path set it in Settings.Default first, because the production
 * code reads its paths only from there, and that object is shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using BeltaVo.Properties;
using Xunit;

namespace BeltaVo.Tests
{
    public class DocumentTests
    {
        private static readonly XNamespace E = "http://e-dokumenty.mf.gov.pl";

        [Fact]
        public void Skompresuj_ZipHoldsOneEntryNamedAfterTheFile()
        {
            string path = Helpers.WriteJpk(Helpers.NewFolder(), "a.xml");

            // Skompresuj returns the bytes of a zip archive, not a path. The single entry must
            // carry the bare file name without its folder, and must hold the file's bytes
            // unchanged.
            using (var zip = new ZipArchive(new MemoryStream(new PrepareDocument().Skompresuj(path))))
            using (var content = new MemoryStream())
            {
                Assert.Equal("a.xml", zip.Entries.Single().FullName);
                zip.Entries[0].Open().CopyTo(content);
                Assert.Equal(File.ReadAllBytes(path), content.ToArray());
            }
        }

        [Fact]
        public void PodzielTabliceBytow_CutsIntoPartsWhereOnlyTheLastIsShorter()
        {
            var document = new PrepareDocument();
            // The table holds the 11 bytes 0 to 10. Its first 10 bytes cut by 5 give exactly two
            // parts of 5, and all 11 give 5, 5 and 1. Joining the parts gives the input back in
            // order, and an empty input gives an empty list rather than one empty part.
            byte[] table = Enumerable.Range(0, 11).Select(i => (byte)i).ToArray();

            Assert.Equal(new[] { 5, 5 }, document.PodzielTabliceBytow(table.Take(10).ToArray(), 5).Select(p => p.Length));
            List<byte[]> parts = document.PodzielTabliceBytow(table, 5);
            Assert.Equal(new[] { 5, 5, 1 }, parts.Select(p => p.Length));
            Assert.Equal(table, parts.SelectMany(p => p));
            Assert.Empty(document.PodzielTabliceBytow(new byte[0], 5));
        }

        [Fact]
        public void UtworzXmlZadania_CarriesOneFileSignatureAPartInOrder()
        {
            var parts = new List<AES256>
            {
                new AES256 { fileName = "a-000.xml.zip", fileSize = "16", MD5 = "md5a" },
                new AES256 { fileName = "a-001.xml.zip", fileSize = "32", MD5 = "md5b" }
            };
            var kod = new SystemCode { Value = "JPK_VAT", Code = "JPK_VAT (3)", SchemaVersion = "1-1" };

            // The expected FileSignature children are read in order: ordinal number counted from
            // 1, part file name, size and MD5, joined by "|". That is the order in which the
            // gateway reads OrdinalNumber, FileName, ContentLength and HashValue.
            XDocument xml = new PrepareDocument().UtworzXmlZadania("klucz", kod, "a.xml", "skrot", "100", parts, "iv", "JPKAH");

            Assert.Equal("JPKAH", xml.Root.Element(E + "DocumentType").Value);
            XElement formCode = xml.Descendants(E + "FormCode").Single();
            // The SystemCode Value becomes the element text, Code becomes the systemCode attribute
            // and SchemaVersion becomes the schemaVersion attribute.
            Assert.Equal(new[] { "JPK_VAT", "JPK_VAT (3)", "1-1" }, new[] { formCode.Value, (string)formCode.Attribute("systemCode"), (string)formCode.Attribute("schemaVersion") });
            Assert.Equal("2", (string)xml.Descendants(E + "FileSignatureList").Single().Attribute("filesNumber"));
            var signatures = xml.Descendants(E + "FileSignature").Select(s => string.Join("|", s.Elements().Select(e => e.Value)));
            Assert.Equal(new[] { "1|a-000.xml.zip|16|md5a", "2|a-001.xml.zip|32|md5b" }, signatures);
        }

        [Fact]
        public void SzyfrujKluczAes_UnwrapsToTheKeyThatDecryptsSzyfrujAes()
        {
            // PublicKey names the gateway certificate. The test unwraps the key with the matching
            // private key from gateway.p12, using Decrypt with false, which is PKCS#1 v1.5
            // padding. It then decrypts with that key and the Base64 IV, proving that SzyfrujAes,
            // SzyfrujKluczAes and IV all belong to one instance's key.
            Settings.Default["PublicKey"] = Path.Combine(Helpers.Keys, "gateway.crt");
            var cryptography = new Cryptography();
            byte[] plain = Encoding.UTF8.GetBytes("dokument JPK do zaszyfrowania");

            byte[] encrypted = cryptography.SzyfrujAes(plain);
            var gatewayKey = (RSACryptoServiceProvider)new X509Certificate2(Path.Combine(Helpers.Keys, "gateway.p12"), "beltavo").PrivateKey;
            byte[] key = gatewayKey.Decrypt(Convert.FromBase64String(cryptography.SzyfrujKluczAes()), false);

            using (var aes = Aes.Create())
            {
                byte[] decrypted = aes.CreateDecryptor(key, Convert.FromBase64String(cryptography.IV)).TransformFinalBlock(encrypted, 0, encrypted.Length);
                Assert.Equal(plain, decrypted);
            }
        }

        [Fact]
        public void SzyfrujKluczAes_MissingCertificateFileThrows()
        {
            // The path lies in a new empty folder, so the certificate file cannot exist.
            Settings.Default["PublicKey"] = Path.Combine(Helpers.NewFolder(), "brak.pem");
            Assert.Throws<FileNotFoundException>(() => new Cryptography().SzyfrujKluczAes());
        }

        [Fact]
        public void Hashes_MatchKnownValues()
        {
            string path = Path.Combine(Helpers.NewFolder(), "abc.xml");
            File.WriteAllText(path, "abc");
            var cryptography = new Cryptography();

            // The two expected strings are the Base64 SHA-256 of a file holding the three bytes
            // "abc" and the Base64 MD5 of the same three bytes. The first hash is taken from a
            // path and the second from a byte array.
            Assert.Equal("ungWv48Bz+pBQUDeXa4iI7ADYaOWF3qctBD/YfIAFa0=", cryptography.UtworzSkrotSHA256(path));
            Assert.Equal("kAFQmDzST7DWlj99KOF/cg==", cryptography.HaszujMD5(Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void PobierzKodFormularza_ReadsTheNamespacedElementAndRequiresKodSystemowy()
        {
            string folder = Helpers.NewFolder();

            SystemCode kod = Program.PobierzKodFormularza(Helpers.WriteJpk(folder, "a.xml"));

            Assert.Equal(new[] { "JPK_VAT", "JPK_VAT (3)", "1-1" }, new[] { kod.Value, kod.Code, kod.SchemaVersion });
            // The second file keeps only wersjaSchemy, so a KodFormularza without kodSystemowy
            // must throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Program.PobierzKodFormularza(Helpers.WriteJpk(folder, "b.xml", "wersjaSchemy=\"1-1\"")));
        }

        [Fact]
        public void ZapiszStatusDoXml_WritesTheReportAndTheUpoUnderUpo()
        {
            string upo = Path.Combine(Helpers.NewFolder(), "Upo");
            Settings.Default["Upo"] = upo;
            var status = new Status();
            XNamespace ns = "https://bramka.e-dokumenty.mf.gov.pl/xsd";

            // The overload that takes an HttpStatusCode writes a report named after the document
            // plus ".status" under the Upo setting. Status holds the number (404) and StatusOpis
            // holds the enum name (NotFound). The StatusRequest overload also writes the Upo text
            // to a file named "_" plus the document name.
            status.ZapiszStatusDoXml("a.xml", HttpStatusCode.NotFound, "ref1");
            XDocument report = XDocument.Load(Path.Combine(upo, "a.xml.status"));
            Assert.Equal(new[] { "ref1", "404", "NotFound" }, new[] { "refId", "Status", "StatusOpis" }.Select(n => report.Descendants(ns + n).Single().Value));

            status.ZapiszStatusDoXml(new StatusRequest { Code = 200, Description = "OK", Upo = "<Potwierdzenie/>" }, "b.xml", "ref2");
            Assert.Equal("200", XDocument.Load(Path.Combine(upo, "b.xml.status")).Descendants(ns + "Status").Single().Value);
            Assert.Equal("<Potwierdzenie/>", File.ReadAllText(Path.Combine(upo, "_b.xml")));
        }
    }
}
