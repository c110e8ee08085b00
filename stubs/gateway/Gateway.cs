// Stand-in for the e-dokumenty REST gateway, which cannot be reached from here: an HttpListener
// on localhost that does the gateway's work from the requests (signature check, key unwrap, blob
// upload, decryption, unzip, hash check, UPO). Start: mono Gateway.exe PORT [gateway.p12]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Part
    {
        public string BlobName, FileName, Md5;
        public long ContentLength;
        public byte[] Content;
    }

    public class Session
    {
        public string ReferenceNumber, DocumentType, FileName, FormCode, HashValue;
        public long ContentLength;
        public byte[] Key, Iv;
        public List<Part> Parts = new List<Part>();
        public int Code = 100;
        public string Description = "Oczekiwanie na przesłanie plików", Details = "", Upo = "";
    }

    public class Gateway
    {
        public const int RejectedCode = 400;
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        private readonly HttpListener listener = new HttpListener();
        private readonly RSACryptoServiceProvider key;

        public Gateway(int port, string keyFile)
        {
            key = (RSACryptoServiceProvider)new X509Certificate2(keyFile, "beltavo").PrivateKey;
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        static void Main(string[] args)
        {
            new Gateway(int.Parse(args[0]), args.Length > 1 ? args[1] : "stubs/keys/gateway.p12").Start();
            Console.WriteLine("Bramka zastępcza nasłuchuje na porcie " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                int code;
                string body;
                try
                {
                    byte[] content;
                    using (var memory = new MemoryStream())
                    {
                        context.Request.InputStream.CopyTo(memory);
                        content = memory.ToArray();
                    }
                    code = Handle(context.Request, content, out body);
                }
                catch (Exception e)
                {
                    code = 400;
                    body = e.Message;
                }
                byte[] answer = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = code;
                context.Response.ContentType = body.StartsWith("{") ? "application/json" : "text/plain";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private int Handle(HttpListenerRequest request, byte[] content, out string body)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path.EndsWith("/InitUploadSigned"))
                return InitUpload(content, request.Url.GetLeftPart(UriPartial.Authority), out body);
            if (request.HttpMethod == "PUT" && path.StartsWith("/blob/"))
                return PutBlob(path.Substring("/blob/".Length), content, out body);
            if (request.HttpMethod == "POST" && path.EndsWith("/FinishUpload"))
                return FinishUpload(JObject.Parse(Encoding.UTF8.GetString(content)), out body);
            if (request.HttpMethod == "GET" && path.Contains("/Status/"))
                return Status(path.Substring(path.LastIndexOf('/') + 1), out body);
            body = "Nie znaleziono " + path;
            return 404;
        }

        private int InitUpload(byte[] content, string address, out string body)
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(Encoding.UTF8.GetString(content));
            var signature = (XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            var signedXml = new SignedXml(document);
            if (signature != null)
                signedXml.LoadXml(signature);
            if (signature == null || !signedXml.CheckSignature())
            {
                body = "Podpis dokumentu jest nieprawidłowy";
                return 400;
            }

            var ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("e", "http://e-dokumenty.mf.gov.pl");
            Func<XmlNode, string, string> text = (node, name) => node.SelectSingleNode(".//e:" + name, ns).InnerText;
            XmlNode xml = document.DocumentElement;
            var session = new Session
            {
                ReferenceNumber = Guid.NewGuid().ToString("N"),
                DocumentType = text(xml, "DocumentType"),
                FileName = text(xml, "Document/e:FileName"),
                FormCode = text(xml, "FormCode"),
                ContentLength = long.Parse(text(xml, "Document/e:ContentLength")),
                HashValue = text(xml, "Document/e:HashValue"),
                Key = key.Decrypt(Convert.FromBase64String(text(xml, "EncryptionKey")), false),
                Iv = Convert.FromBase64String(text(xml, "IV"))
            };
            foreach (XmlNode fileSignature in xml.SelectNodes(".//e:FileSignature", ns))
            {
                session.Parts.Add(new Part
                {
                    BlobName = session.ReferenceNumber + "-" + text(fileSignature, "OrdinalNumber"),
                    FileName = text(fileSignature, "FileName"),
                    ContentLength = long.Parse(text(fileSignature, "ContentLength")),
                    Md5 = text(fileSignature, "HashValue")
                });
            }
            Sessions[session.ReferenceNumber] = session;

            // Each upload URL points back at this listener's /blob/ path and asks only for
            // Content-MD5, whereas the real gateway hands out blob storage URLs with headers of
            // its own.
            body = JsonConvert.SerializeObject(new
            {
                session.ReferenceNumber,
                TimeoutInSec = 900,
                RequestToUploadFileList = session.Parts.Select(part => new
                {
                    part.BlobName,
                    part.FileName,
                    Url = address + "/blob/" + part.BlobName,
                    Method = "PUT",
                    HeaderList = new[]
                    {
                        new { Key = "Content-MD5", Value = part.Md5 }
                    }
                })
            });
            return 200;
        }

        private int PutBlob(string blobName, byte[] content, out string body)
        {
            Part part = Sessions.Values.SelectMany(s => s.Parts).FirstOrDefault(p => p.BlobName == blobName);
            if (part == null)
            {
                body = "Nieznany blob " + blobName;
                return 404;
            }
            using (MD5 md5 = MD5.Create())
            {
                if (content.Length != part.ContentLength || Convert.ToBase64String(md5.ComputeHash(content)) != part.Md5)
                {
                    body = "Rozmiar lub skrót MD5 pliku " + part.FileName + " nie zgadza się z zadeklarowanym";
                    return 400;
                }
            }
            part.Content = content;
            body = "";
            return 201;
        }

        private int FinishUpload(JObject request, out string body)
        {
            Session session;
            if (!Sessions.TryGetValue((string)request["ReferenceNumber"], out session))
            {
                body = "Nieznany numer referencyjny";
                return 400;
            }
            var blobNames = request["AzureBlobNameList"].Select(name => (string)name).ToList();
            if (session.Parts.Any(part => part.Content == null || !blobNames.Contains(part.BlobName)))
            {
                body = "Brak przesłanego pliku";
                return 400;
            }
            try
            {
                // The document is checked at once inside FinishUpload, so the first Status call
                // already gives 200 or the rejection. The real gateway processes it later and
                // reports intermediate codes until then.
                string hash = Check(session);
                session.Code = 200;
                session.Description = "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO";
                session.Upo = new XElement("Potwierdzenie",
                    new XElement("NumerReferencyjny", session.ReferenceNumber),
                    new XElement("NazwaPliku", session.FileName),
                    new XElement("KodFormularza", session.FormCode),
                    new XElement("SkrotDokumentu", hash, new XAttribute("algorytm", "SHA-256")),
                    new XElement("DataPrzyjecia", DateTime.Now.ToString("s"))).ToString();
            }
            catch (Exception e)
            {
                session.Code = RejectedCode;
                session.Description = "Dokument odrzucony";
                session.Details = e.Message;
            }
            body = "";
            return 200;
        }

        /// <summary>
        /// Decrypts each part on its own, joins them, unzips the document and compares it with
        /// what InitUpload declared. Returns the SHA-256 it computed.
        /// </summary>
        private string Check(Session session)
        {
            var zip = new MemoryStream();
            using (var aes = Aes.Create())
            {
                foreach (Part part in session.Parts)
                {
                    byte[] plain = aes.CreateDecryptor(session.Key, session.Iv).TransformFinalBlock(part.Content, 0, part.Content.Length);
                    zip.Write(plain, 0, plain.Length);
                }
            }
            byte[] document;
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Read))
            using (var memory = new MemoryStream())
            {
                ZipArchiveEntry entry = archive.Entries.Single();
                if (entry.Name != session.FileName)
                    throw new InvalidDataException("Archiwum zawiera " + entry.Name + " zamiast " + session.FileName);
                using (Stream stream = entry.Open())
                    stream.CopyTo(memory);
                document = memory.ToArray();
            }
            using (SHA256 sha256 = SHA256.Create())
            {
                string hash = Convert.ToBase64String(sha256.ComputeHash(document));
                if (document.Length != session.ContentLength || hash != session.HashValue)
                    throw new InvalidDataException("Rozmiar lub skrót SHA-256 dokumentu nie zgadza się z zadeklarowanym");
                return hash;
            }
        }

        private int Status(string referenceNumber, out string body)
        {
            Session session;
            if (!Sessions.TryGetValue(referenceNumber, out session))
            {
                body = "Nieznany numer referencyjny";
                return 404;
            }
            body = JsonConvert.SerializeObject(new
            {
                session.Code,
                session.Description,
                session.Details,
                session.Upo,
                Timestamp = DateTime.Now.ToString("o")
            });
            return 200;
        }
    }
}
