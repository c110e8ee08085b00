/*
 * Prepares a JPK file for upload. Skompresuj packs it into an in-memory zip, PodzielTabliceBytow
 * cuts that archive into parts, and UtworzXmlZadania describes the whole upload as InitUpload XML.
 * The request names RSA for the key and AES-256 CBC with the given IV for the parts. It also
 * carries a SHA-256 of the source file and one FileSignature per part, built by FileSignature in
 * list order. The caller encrypts and hashes the parts between the splitting step and building the
 * XML.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO.Compression;

namespace BeltaVo
{
    class PrepareDocument
    {
        /// <summary>
        /// Returns a zip that holds one entry named after the file, with the file's full contents.
        /// The source file is opened read-only.
        /// </summary>
        public byte[] Skompresuj(string path)
        {
            using (FileStream fileToCompress = File.Open(path, FileMode.Open, FileAccess.Read))
            {
                using (var memStream = new MemoryStream())
                {
                    // leaveOpen is true so memStream is still usable after the archive is
                    // disposed. ToArray must come after that dispose, because the zip's central
                    // directory is written only then.
                    using (ZipArchive zip = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                    {
                        ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(path));
                        using (Stream zipFileStream = entry.Open())
                            fileToCompress.CopyTo(zipFileStream);
                    }
                    return memStream.ToArray();
                }
            }
        }


        /// <summary>
        /// Most values go in as the strings given. ContentLength is the caller's byte count of the
        /// source XML. filesNumber equals listAES256.Count, which matches the number of
        /// FileSignature elements that follow.
        /// </summary>
        public XDocument UtworzXmlZadania(string encryptionKey, SystemCode kodFormularza, string fileName,
            string hashXml, string fileXmlLength, List<AES256> listAES256, string IV_Value, string documentType)
        {
            // Every element, nested ones included, is in this namespace, while the attributes have
            // none.
            XNamespace nameSpace = "http://e-dokumenty.mf.gov.pl";
            XDocument xml = new XDocument(new XDeclaration("1.0", "UTF-8", ""),
                    new XElement(nameSpace + "InitUpload",
                        new XElement(nameSpace + "DocumentType", documentType),
                        new XElement(nameSpace + "Version", "01.02.01.20160617"),
                        new XElement(nameSpace + "EncryptionKey", encryptionKey,
                            new XAttribute("algorithm", "RSA"),
                            new XAttribute("mode", "ECB"),
                            new XAttribute("padding", "PKCS#1"),
                            new XAttribute("encoding", "Base64")
                        ),
                        new XElement(nameSpace + "DocumentList",
                            new XElement(nameSpace + "Document",
                                new XElement(nameSpace + "FormCode", kodFormularza.Value,
                                    new XAttribute("systemCode", kodFormularza.Code),
                                    new XAttribute("schemaVersion", kodFormularza.SchemaVersion)

                                    ),
                                new XElement(nameSpace + "FileName", fileName),
                                new XElement(nameSpace + "ContentLength", fileXmlLength),
                                new XElement(nameSpace + "HashValue", hashXml, 
                                    new XAttribute("algorithm", "SHA-256"),
                                    new XAttribute("encoding","Base64")),
                                new XElement(nameSpace + "FileSignatureList",
                                    new XAttribute("filesNumber", listAES256.Count),
                                    new XElement(nameSpace + "Packaging",
                                        new XElement(nameSpace + "SplitZip",
                                            new XAttribute("type", "split"),
                                            new XAttribute("mode", "zip")
                                        )
                                    ),
                                    new XElement(nameSpace + "Encryption",
                                        new XElement(nameSpace + "AES",
                                            new XAttribute("size", "256"),
                                            new XAttribute("block", "16"),
                                            new XAttribute("mode", "CBC"),
                                            new XAttribute("padding", "PKCS#7"),
                                            new XElement(nameSpace + "IV", IV_Value,
                                                new XAttribute("bytes", "16"),
                                                new XAttribute("encoding", "Base64")
                                            )
                                        )
                                    ),
                                    FileSignature(listAES256)
                                )
                            )
                        )
                    )
                );
            return xml;
        }

        /// <summary>
        /// Cuts the array into chunks of maxFileLength, where only the last may be shorter. An
        /// empty array yields an empty list. maxFileLength must be positive, because zero never
        /// advances i.
        /// </summary>
        public List<byte[]> PodzielTabliceBytow(byte[] table, int maxFileLength)
        {
            // A 130-byte table with maxFileLength 60 gives i = 0, 60 and 120, and parts of 60, 60
            // and 10 bytes.
            List<byte[]> result = new List<byte[]>();
            for (int i = 0; i < table.Length; i += maxFileLength)
            {
                int length = Math.Min(maxFileLength, table.Length - i);
                byte[] newTable = new byte[length];
                Buffer.BlockCopy(table, i, newTable, 0, length);
                result.Add(newTable);
            }
            return result;
        }

        /// <summary>
        /// Builds one FileSignature element per part, numbered from 1 in list order. Each holds the
        /// part's file name, its size and its Base64 MD5.
        /// </summary>
        private List<IEnumerable<XElement>> FileSignature(List<AES256> listAES256)
        {
            List<IEnumerable<XElement>> listaSignature = new List<IEnumerable<XElement>>();
            var counter = 1;
            XNamespace nameSpace = "http://e-dokumenty.mf.gov.pl";
            foreach (var entity in listAES256)
            {
                XDocument xml = new XDocument(
                    new XElement(nameSpace + "FileSignature",
                        new XElement(nameSpace + "OrdinalNumber", counter.ToString()),
                        new XElement(nameSpace + "FileName", entity.fileName),
                        new XElement(nameSpace + "ContentLength", entity.fileSize),
                        new XElement(nameSpace + "HashValue", entity.MD5,
                            new XAttribute("algorithm", "MD5"),
                            new XAttribute("encoding", "Base64")
                        )
                    )
                );
                // XElement content that already has a parent is copied when added, so each
                // signature reaches the request as a copy of the element built here.
                listaSignature.Add(xml.Elements());
                counter++;
            }
            return listaSignature;

        }

    }
}
