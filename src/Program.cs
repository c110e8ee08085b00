/*
 * Command-line entry point that uploads JPK XML files. Main checks the document type in args[0],
 * creates the shared helpers, and sends either the .xml file named in args[1] or every .xml file
 * in JPKsFolder. For each file, WyslijJPK hashes the XML, zips it, splits the archive, encrypts
 * and MD5-hashes each part, then builds and signs the InitUpload XML. It then calls
 * InitUploadSigned, PutBlob, FinishUpload and Status on the REST client in that order. A sent file
 * is moved into Archiwum. If anything fails during the upload, the source is renamed to
 * .niewyslane, and some of those failures also leave a .blad error file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;


namespace BeltaVo
{
    class Program
    {

        /// <summary>
        /// These statics are set once in Main before any WyslijJPK call. WyslijJPK reads them
        /// directly, so it cannot run before Main has created them.
        /// </summary>
        private static Cryptography cryptography;
        private static PrepareDocument document;
        private static ElectronicSignature signature;
        private static ConnectionToRestService klientRest;
        private static string documentType;
        static void Main(string[] args)
        {
            if(!args.Any())
                MessageBox.Show("Nie podano typu dokumentu w parametrze", "Błąd");
            else
            {
                 documentType = args[0];
                 // The string comparison is ordinal and case-sensitive, so "jpk" is rejected.
                 if (documentType != "JPK" && documentType != "JPKAH")
                    MessageBox.Show("Nieprawidłowy typ dokumentu. Dopuszczalne typy to\"JPK\" lub \"JPKAH\"", "Błąd parametru");
                else
                {
                    cryptography = new Cryptography();
                    document = new PrepareDocument();
                    signature = new ElectronicSignature();
                    klientRest = new ConnectionToRestService();
                    var dir = Properties.Settings.Default.JPKsFolder;

                    try
                    {
                        // A second argument counts as a file only when its extension is .xml,
                        // compared without regard to case. Any other second argument falls through
                        // to sending the whole folder.
                        if (args.Length > 1 && Path.GetExtension(args[1]).Equals(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            // args[1] is read as a name inside JPKsFolder.
                            string fileName = Path.Combine(dir, args[1]);
                            WyslijJPK(fileName);
                        }
                        else
                        {
                            // Files are sent one after another. WyslijJPK catches its own
                            // exceptions, so one failing file does not stop the loop.
                            var files = Directory.EnumerateFiles(dir, "*.xml");
                            if (files.Any())
                            {
                                foreach (string plik in files)
                                {
                                    WyslijJPK(plik);

                                }
                            }
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Nie można odwołać się do parametru args[1]. Parametr nie istnieje", "Bład");
                    }
                }
            }
           

        }
        /// <summary>
        /// Elements are matched by local name only, so KodFormularza is found in any namespace, but
        /// both attributes must be unqualified. If several such elements exist, their attributes
        /// are pooled and the first match wins. First throws InvalidOperationException when the
        /// element or either attribute is missing.
        /// </summary>
        public static SystemCode PobierzKodFormularza(string fileName)
        {
            var xDocument = XDocument.Load(fileName);
            var xDescendants = xDocument.Descendants();
            var xElement = xDescendants.Where(p => p.Name.LocalName == "KodFormularza");
            var xElementAttributes = xElement.Attributes();
            var kodSystemowy = xElementAttributes.Where(p => p.Name == "kodSystemowy")
                .Select(p => p.Value).First();
            var kodWersji = xElementAttributes.Where(p => p.Name == "wersjaSchemy")
                .Select(p => p.Value).First();
            var kod = xDescendants.Where(p => p.Name.LocalName == "KodFormularza").Select(p => p.Value).First();
            var kodFormularza = new SystemCode
            {
                Value = kod,
                Code = kodSystemowy,
                SchemaVersion = kodWersji
            };
            return kodFormularza;
        }

        /// <summary>
        /// Converts the request into an XmlDocument for signing and adds an explicit UTF-8
        /// declaration before the root. The insertion must come after Load, because Load replaces
        /// the document's content.
        /// </summary>
        private static XmlDocument DoXmlDocument(XDocument xDocument)
        {
            var xmlDocument = new XmlDocument();
            var declaration = xmlDocument.CreateXmlDeclaration("1.0", "UTF-8", "");
            using (var xmlReader = xDocument.CreateReader())
            {
                xmlDocument.Load(xmlReader);
            }
            xmlDocument.InsertBefore(declaration, xmlDocument.DocumentElement);
            return xmlDocument;
        }

        private static void WyslijJPK(string JPKFile)
        {
            // Read by the finally block below: while this is false, the source file is renamed to
            // .niewyslane.
            bool uploadFinished = false;
            try
            {
                // The SHA-256 covers the uncompressed source XML, and ContentLength further down
                // is also that file's byte count, not the archive's.
                var hashXml = cryptography.UtworzSkrotSHA256(JPKFile);
                var compressedEntity = document.Skompresuj(JPKFile);

                List<byte[]> listCompressedEntity;
                // A 130,000,000-byte archive is above the limit, so it splits into parts of
                // 62914560, 62914560 and 4170880 bytes. An archive at or below the limit stays a
                // single part.
                if (compressedEntity.Length > 62914560)
                {
                    listCompressedEntity = document.PodzielTabliceBytow(compressedEntity, 62914560);
                }
                else
                {
                    listCompressedEntity = new List<byte[]> {compressedEntity};
                }

                var listAES256 = new List<AES256>();
                {
                    int n = 0;
                    foreach (var entity in listCompressedEntity)
                    {
                        var aes256 = new AES256();
                        aes256.fileAES256 = cryptography.SzyfrujAes(entity);
                        aes256.MD5 = cryptography.HaszujMD5(aes256.fileAES256);
                        // Part n takes the source name with -00n inserted before its first dot,
                        // plus .zip. For example, n = 0 turns JPK.xml into JPK-000.xml.zip, and
                        // from n = 10 on the suffix reads -0010.
                        aes256.fileName = Path.GetFileName(JPKFile).Insert(Path.GetFileName(JPKFile).IndexOf('.'), $"-00{n}") +
                            ".zip";
                        // Each part's size and MD5 are both taken from the encrypted bytes, not
                        // the plain zip part.
                        aes256.fileSize = aes256.fileAES256.Length.ToString();
                        listAES256.Add(aes256);
                        n++;
                    }
                }

                var kodFormularza = PobierzKodFormularza(JPKFile);
                var fileXmlLength = File.ReadAllBytes(JPKFile).Length.ToString();
                // A null key becomes a CryptographicException. It is thrown outside the inner try,
                // so the general CryptographicException handler shows it and the source file keeps
                // its name.
                var encodeKeyAes = cryptography.SzyfrujKluczAes();
                if (encodeKeyAes == null)
                    throw new CryptographicException("Nie można zaszyforwać klucza AES");
                
                var documentToInitUpload = document.UtworzXmlZadania(encodeKeyAes, kodFormularza, Path.GetFileName(JPKFile), 
                    hashXml, fileXmlLength, listAES256, cryptography.IV, documentType);
                // Signing runs outside the inner try. A CryptographicException or
                // ArgumentException from it reaches the outer handlers, which turn it into a
                // signature or certificate message.
                var initUploadSigned = signature.PodpiszXml(DoXmlDocument(documentToInitUpload));

                // Only exceptions raised from here on can write a .blad file or rename the source.
                // Earlier ones go to the outer handlers and leave the file as it was.
                try
                {
                    var initUploadObject = klientRest.InitUploadSigned(initUploadSigned);
                    klientRest.PutBlob(initUploadObject, listAES256);
                    klientRest.FinishUpload(initUploadObject, JPKFile);
                    
                    if (!Directory.Exists(Properties.Settings.Default.Archiwum))
                        Directory.CreateDirectory(Properties.Settings.Default.Archiwum);
                    

                    // From here on the finally block leaves the file alone, even if the move or
                    // the status call fails.
                    uploadFinished = true;
                    string date = DateTime.Now.ToString("ddMMyyHHmmss");
                    var destPath = Path.Combine(Properties.Settings.Default.Archiwum, Path.GetFileName(JPKFile));
                    // Path.ChangeExtension replaces .xml with the ddMMyyHHmmss timestamp, so the
                    // archived file no longer ends in .xml.
                    File.Move(JPKFile, Path.ChangeExtension(destPath, "." + date));
                    klientRest.Status(initUploadObject.ReferenceNumber, Path.GetFileName(JPKFile));

                }
                catch (CryptographicException e)
                {
                    Log log = new Log();
                    log.UtworzLog(Path.GetFileName(JPKFile), null);
                    var filePath = Path.ChangeExtension(JPKFile, ".blad");
                    Status status = new Status();
                    status.ZapiszBladDoPliku(filePath, e.Message);
                    File.WriteAllText(filePath, e.Message);
                }
                catch (ConnectionException e)
                {
                    Log log = new Log();
                    log.UtworzLog(Path.GetFileName(JPKFile), null);
                    MessageBox.Show(e.Message, "Błąd połączenia");
                    return;
                }
                catch (CannotReadInitUploadObjectException e) when (e.Message.Contains("SSL"))
                {
                    MessageBox.Show("Problem z certyfikatem SSL. Upewnij się że certyfikatzostał poprawnie zainstalowany", "Błąd połączenia");
                    return;
                }
                catch (CannotReadInitUploadObjectException e) when (e.Status == 0)
                {
                    MessageBox.Show("Problem z połączeniem internetowym. Sprawdź ustaiwenia połączenia i spróbuj ponownie", "Błąd połączenia");
                    return;
                }
                catch (CannotReadInitUploadObjectException e)
                {
                    Log log = new Log();
                    log.UtworzLog(Path.GetFileName(JPKFile), null);
                    var filePath = Path.ChangeExtension(JPKFile, ".blad");
                    Status status = new Status();
                    status.ZapiszBladDoPliku(filePath, e, null);
                }
                catch (Exception e)
                {
                    Log log = new Log();
                    log.UtworzLog(Path.GetFileName(JPKFile), null);
                    var filePath = Path.ChangeExtension(JPKFile, ".blad");
                    Status status = new Status();
                    status.ZapiszBladDoPliku(filePath, e.Message);
                }
                finally
                {
                    // Runs on every exit from the inner try, including the returns in the catch
                    // blocks. If this Move throws, the exception goes to the outer handlers.
                    if (!uploadFinished) File.Move(JPKFile, Path.ChangeExtension(JPKFile, ".niewyslane"));
                }
            }
            catch (DirectoryNotFoundException)
            {
                MessageBox.Show(Properties.Settings.Default.JPKsFolder + " nie został znaleziony", "Błąd programu");
            }
            catch (FileNotFoundException e)
            {
               MessageBox.Show(e.Message, "Błąd programu");
            }
            catch (CryptographicException e) when (e.Message.Contains("Zestaw kluczy"))
            {
                MessageBox.Show("Błąd podczas wykonywania podpisu. Sprawdź czy podpis został umieszczony w porcie USB lub czy wybrano prawidłowy podpis", "Błąd pospisu");
            }
            catch (CryptographicException e)
            {
                MessageBox.Show(e.ToString(), "Błąd");
            }
            catch (ArgumentException)
            {
                MessageBox.Show("Nie wybrano ceryfikatu lub certyfikat  jest nieprawidłowy", "Błąd kofiguracji podpisu");
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "Błąd programu");
            }
        }
    }
}
