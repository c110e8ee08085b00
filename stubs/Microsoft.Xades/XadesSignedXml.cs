// Stand-in for Microsoft.Xades (no NuGet package serves it): only the members that
// ElectronicSignature uses. AddXadesObject writes the XAdES QualifyingProperties into a
// ds:Object of the signature and signs its SignedProperties through a reference of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Xades
{
    public class XadesSignedXml : SignedXml
    {
        public const string XadesNamespaceUri = "http://uri.etsi.org/01903/v1.3.2#";
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        private XmlElement signedProperties = null;

        public XadesSignedXml(XmlDocument document) : base(document)
        {
        }

        /// <summary>
        /// Id of the SignatureValue element written by GetXml.
        /// </summary>
        public string SignatureValueId { get; set; }

        public void AddXadesObject(XadesObject xadesObject)
        {
            XNamespace xades = XadesNamespaceUri;
            XNamespace ds = XmlDsigNamespaceUrl;
            QualifyingProperties qualifyingProperties = xadesObject.QualifyingProperties;
            SignedSignatureProperties signatureProperties = qualifyingProperties.SignedProperties.SignedSignatureProperties;

            XElement xml = new XElement(xades + "QualifyingProperties",
                new XAttribute(XNamespace.Xmlns + "xades", xades),
                new XAttribute(XNamespace.Xmlns + "ds", ds),
                new XAttribute("Target", qualifyingProperties.Target),
                new XElement(xades + "SignedProperties",
                    new XAttribute("Id", xadesObject.Id + "-SignedProperties"),
                    new XElement(xades + "SignedSignatureProperties",
                        new XElement(xades + "SigningTime", XmlConvert.ToString(signatureProperties.SigningTime, XmlDateTimeSerializationMode.Local)),
                        new XElement(xades + "SigningCertificate",
                            signatureProperties.SigningCertificate.CertCollection.Select(cert => new XElement(xades + "Cert",
                                new XElement(xades + "CertDigest",
                                    new XElement(ds + "DigestMethod", new XAttribute("Algorithm", cert.CertDigest.DigestMethod.Algorithm)),
                                    new XElement(ds + "DigestValue", Convert.ToBase64String(cert.CertDigest.DigestValue))),
                                new XElement(xades + "IssuerSerial",
                                    new XElement(ds + "X509IssuerName", cert.IssuerSerial.X509IssuerName),
                                    new XElement(ds + "X509SerialNumber", cert.IssuerSerial.X509SerialNumber))))),
                        new XElement(xades + "SignaturePolicyIdentifier",
                            signatureProperties.SignaturePolicyIdentifier.SignaturePolicyImplied ? new XElement(xades + "SignaturePolicyImplied") : null)),
                    new XElement(xades + "SignedDataObjectProperties",
                        qualifyingProperties.SignedProperties.SignedDataObjectProperties.DataObjectFormatCollection.Select(format => new XElement(xades + "DataObjectFormat",
                            new XAttribute("ObjectReference", format.ObjectReferenceAttribute),
                            new XElement(xades + "Description", format.Description),
                            new XElement(xades + "MimeType", format.MimeType))))));

            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.Load(xml.CreateReader());
            signedProperties = (XmlElement)document.DocumentElement.FirstChild;

            DataObject dataObject = new DataObject();
            dataObject.Id = xadesObject.Id;
            dataObject.Data = document.ChildNodes;
            AddObject(dataObject);

            // Exclusive canonicalization, so the digest does not depend on where the object sits.
            Reference reference = new Reference("#" + signedProperties.GetAttribute("Id"));
            reference.Type = SignedPropertiesType;
            reference.AddTransform(new XmlDsigExcC14NTransform());
            AddReference(reference);
        }

        /// <summary>
        /// Finds the SignedProperties as well, which are not in the document until it is signed.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element == null && signedProperties != null && signedProperties.GetAttribute("Id") == idValue)
                return signedProperties;
            return element;
        }

        public new XmlElement GetXml()
        {
            XmlElement signature = base.GetXml();
            if (SignatureValueId != null)
                ((XmlElement)signature.GetElementsByTagName("SignatureValue", XmlDsigNamespaceUrl)[0]).SetAttribute("Id", SignatureValueId);
            return signature;
        }
    }

    public class XadesObject
    {
        public string Id { get; set; }
        public QualifyingProperties QualifyingProperties { get; } = new QualifyingProperties();
    }

    public class QualifyingProperties
    {
        public string Target { get; set; }
        public SignedProperties SignedProperties { get; } = new SignedProperties();
        public UnsignedProperties UnsignedProperties { get; } = new UnsignedProperties();
    }

    public class SignedProperties
    {
        public SignedSignatureProperties SignedSignatureProperties { get; } = new SignedSignatureProperties();
        public SignedDataObjectProperties SignedDataObjectProperties { get; } = new SignedDataObjectProperties();
    }

    public class SignedSignatureProperties
    {
        public DateTime SigningTime { get; set; }
        public SigningCertificate SigningCertificate { get; } = new SigningCertificate();
        public SignaturePolicyIdentifier SignaturePolicyIdentifier { get; } = new SignaturePolicyIdentifier();
    }

    public class SigningCertificate
    {
        public List<Cert> CertCollection { get; } = new List<Cert>();
    }

    public class Cert
    {
        public IssuerSerial IssuerSerial { get; } = new IssuerSerial();
        public CertDigest CertDigest { get; } = new CertDigest();
    }

    public class IssuerSerial
    {
        public string X509IssuerName { get; set; }
        public string X509SerialNumber { get; set; }
    }

    public class CertDigest
    {
        public DigestMethod DigestMethod { get; } = new DigestMethod();
        public byte[] DigestValue { get; set; }
    }

    public class DigestMethod
    {
        public string Algorithm { get; set; }
    }

    public class SignaturePolicyIdentifier
    {
        public bool SignaturePolicyImplied { get; set; }
    }

    public class SignedDataObjectProperties
    {
        public List<DataObjectFormat> DataObjectFormatCollection { get; } = new List<DataObjectFormat>();
    }

    public class DataObjectFormat
    {
        public string Description { get; set; }
        public string MimeType { get; set; }
        public string ObjectReferenceAttribute { get; set; }
    }

    public class UnsignedProperties
    {
        public UnsignedSignatureProperties UnsignedSignatureProperties { get; } = new UnsignedSignatureProperties();
    }

    public class UnsignedSignatureProperties
    {
    }
}
