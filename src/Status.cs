/*
 * Writes result and error files as a SOAP envelope holding a sendDocumentResponse element in the
 * bramka namespace. The two ZapiszBladDoPliku overloads save to the path the caller gives, which
 * Program derives from the source file with a .blad extension. The ZapiszStatusDoXml overloads
 * save to Upo/<fileName>.status instead. Each method first creates the Upo folder if it is
 * missing. The namespace fields are instance initialisers, so every method sees them set.
 */
using System.IO;
using System.Net;
using System.Xml.Linq;

namespace BeltaVo
{
    class Status
    {
        /// <summary>
        /// refId is written as an empty element when referenceNumber is null, which is what Program
        /// passes. Status holds e.Status cast to int, and StatusOpis holds its text form.
        /// </summary>
        public void ZapiszBladDoPliku(string path, CannotReadInitUploadObjectException e, string referenceNumber)
        {
            if (!Directory.Exists(Properties.Settings.Default.Upo))
                Directory.CreateDirectory(Properties.Settings.Default.Upo);
            XDocument xml = new XDocument(new XDeclaration("1.0", "UTF-8", ""),
                new XElement(nameSpace + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", nameSpace),
                    new XElement(nameSpace + "Body",
                        new XElement(bramkaNamespace + "sendDocumentResponse",
                            new XAttribute(XNamespace.Xmlns + "ns", bramkaNamespace),
                            new XElement(bramkaNamespace + "refId", referenceNumber),
                            new XElement(bramkaNamespace + "Status", (int)e.Status),
                            new XElement(bramkaNamespace + "StatusOpis", e.Status),
                            new XElement(bramkaNamespace + "Opis", e.Message))))
                    );
            xml.Save(path);
        }
        /// <summary>
        /// Stores only the message text, in a Błąd element, with no status code or reference
        /// number.
        /// </summary>
        public void ZapiszBladDoPliku(string path, string error)
        {
            if (!Directory.Exists(Properties.Settings.Default.Upo))
                Directory.CreateDirectory(Properties.Settings.Default.Upo);
            XDocument xml = new XDocument(new XDeclaration("1.0", "UTF-8", ""),
                new XElement(nameSpace + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", nameSpace),
                    new XElement(nameSpace + "Body",
                        new XElement(bramkaNamespace + "sendDocumentResponse",
                           new XAttribute(XNamespace.Xmlns + "ns", bramkaNamespace),
                           new XElement(bramkaNamespace + "Błąd", error))))
                    );
            xml.Save(path);
        }

        /// <summary>
        /// Saves to Upo/&lt;fileName&gt;.status. Status is the numeric code and StatusOpis the enum
        /// name, for example 404 and "NotFound".
        /// </summary>
        public  void ZapiszStatusDoXml(string fileName, HttpStatusCode status, string referenceNumber, string answer = null)
        {
            if (!Directory.Exists(Properties.Settings.Default.Upo))
                Directory.CreateDirectory(Properties.Settings.Default.Upo);
            XDocument xml = new XDocument(new XDeclaration("1.0", "UTF-8", ""),
                new XElement(nameSpace + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", nameSpace),
                    new XElement(nameSpace + "Body",
                        new XElement(bramkaNamespace + "sendDocumentResponse",
                            new XAttribute(XNamespace.Xmlns + "ns", bramkaNamespace),
                            new XElement(bramkaNamespace + "refId", referenceNumber),
                            new XElement(bramkaNamespace + "Status", (int)status),
                            new XElement(bramkaNamespace + "StatusOpis", status),
                            new XElement(bramkaNamespace + "Opis", answer))))
                    );
            // A later call for the same fileName overwrites this .status file, because
            // XDocument.Save replaces an existing file.
            var pathUpo = Path.Combine(Properties.Settings.Default.Upo, fileName + ".status");
           xml.Save(pathUpo);
        }

        /// <summary>
        /// Writes the same .status file, with code and description from the server reply. Any UPO
        /// text is saved unchanged as Upo/_&lt;fileName&gt;.
        /// </summary>
        public void ZapiszStatusDoXml(StatusRequest req, string fileName, string referenceNumber)
        {
            if (!Directory.Exists(Properties.Settings.Default.Upo))
                Directory.CreateDirectory(Properties.Settings.Default.Upo);
            XDocument xml = new XDocument(new XDeclaration("1.0", "UTF-8", ""),
                new XElement(nameSpace + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "soapenv", nameSpace),
                    new XElement(nameSpace + "Body",
                        new XElement(bramkaNamespace + "sendDocumentResponse",
                            new XAttribute(XNamespace.Xmlns + "ns", bramkaNamespace),
                            new XElement(bramkaNamespace + "refId", referenceNumber),
                            new XElement(bramkaNamespace + "Status", req.Code),
                            new XElement(bramkaNamespace + "StatusOpis", req.Description))))
                    );
            var pathStatus = Path.Combine(Properties.Settings.Default.Upo, fileName + ".status");
            xml.Save(pathStatus);
            // The .status file is saved either way, but an empty Upo string writes no UPO file.
            if(req.Upo != "")
            File.WriteAllText(Path.Combine(Properties.Settings.Default.Upo, "_" + fileName), req.Upo);
        }

        /// <summary>
        /// Both namespaces are declared through xmlns attributes, with prefix soapenv on the
        /// envelope and prefix ns on sendDocumentResponse.
        /// </summary>
        private XNamespace nameSpace = "http://schemas.xmlsoap.org/soap/envelope/";
        private XNamespace bramkaNamespace = "https://bramka.e-dokumenty.mf.gov.pl/xsd";


    }
}
