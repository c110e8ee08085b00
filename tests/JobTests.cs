using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml.Linq;
using BeltaVo.Properties;
using Xunit;

namespace BeltaVo.Tests
{
    public class GatewayFixture : IDisposable
    {
        public readonly int Port = FreePort();
        public readonly Stubs.Gateway Gateway;

        public GatewayFixture()
        {
            Gateway = new Stubs.Gateway(Port, Path.Combine(Helpers.Keys, "gateway.p12"));
            Gateway.Start();
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is read back and then
        /// released. JobTests also uses this to build an address on which nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Gateway.Stop();
        }
    }

    /// <summary>
    /// The jobs as a user runs them: Program.Main against the stand-in gateway, the picker
    /// accepted and each message box closed.
    /// </summary>
    public class JobTests : IClassFixture<GatewayFixture>
    {
        private static readonly XNamespace Ns = "https://bramka.e-dokumenty.mf.gov.pl/xsd";
        private readonly GatewayFixture fixture;
        /// <summary>
        /// The initializer runs once per test because each test gets its own instance, so no test
        /// sees another's files.
        /// </summary>
        private readonly string folder = Helpers.NewFolder();

        public JobTests(GatewayFixture fixture)
        {
            this.fixture = fixture;
            string address = "http://localhost:" + fixture.Port + "/api/Storage/";
            Settings.Default["InitUploadAddress"] = address + "InitUploadSigned";
            Settings.Default["FinishUploadAddress"] = address + "FinishUpload";
            Settings.Default["Status"] = address + "Status/";
            Settings.Default["PublicKey"] = Path.Combine(Helpers.Keys, "gateway.crt");
            Settings.Default["JPKsFolder"] = folder;
            Settings.Default["Upo"] = Path.Combine(folder, "Upo");
            Settings.Default["Archiwum"] = Path.Combine(folder, "Archiwum");
        }

        private static List<string> Run(params string[] args)
        {
            // Main is not public, hence NonPublic with Static. Args are wrapped in an object array
            // so the string array is passed as the single parameter.
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return Helpers.AnswerWindows(() => main.Invoke(null, new object[] { args }));
        }

        private static string LogFile()
        {
            // The log lives in ApplicationData under axel, one file per day named from today's
            // date in day.month.year form. A test running across midnight would therefore read a
            // different file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "axel", "JPK_" + DateTime.Now.ToString("dd.MM.yyyy") + ".log");
        }

        private string Value(string file, string name)
        {
            // Value requires exactly one element with that name in the report namespace, so Single
            // throws if it is missing or repeated.
            return XDocument.Load(Path.Combine(folder, file)).Descendants(Ns + name).Single().Value;
        }

        [Fact]
        public void SendOneNamedFile()
        {
            string path = Helpers.WriteJpk(folder, "a.xml");
            string hash = new Cryptography().UtworzSkrotSHA256(path);
            Helpers.WriteJpk(folder, "b.xml");

            // The certificate picker is the only window, so a successful send shows no message
            // box. Only the named file is sent: a.xml leaves the folder and is archived as "a."
            // plus 12 digits, while b.xml stays.
            Assert.Equal(new[] { "Wybór certyfikatu" }, Run("JPK", "a.xml"));

            Assert.False(File.Exists(path));
            Assert.Matches(@"^a\.\d{12}$", Path.GetFileName(Directory.GetFiles(Path.Combine(folder, "Archiwum")).Single()));
            Assert.True(File.Exists(Path.Combine(folder, "b.xml")));
            string reference = Value("Upo/a.xml.status", "refId");
            Assert.Equal("200", Value("Upo/a.xml.status", "Status"));
            // The gateway computes SkrotDokumentu after decrypting, joining and unzipping the
            // parts. Equality with the hash taken before sending shows the document survived the
            // whole path intact.
            Assert.Equal(hash, XDocument.Load(Path.Combine(folder, "Upo", "_a.xml")).Root.Element("SkrotDokumentu").Value);
            Assert.Contains("a.xml " + reference, File.ReadAllText(LogFile()));
        }

        [Fact]
        public void SendEveryFileOfTheFolder()
        {
            Helpers.WriteJpk(folder, "a.xml");
            Helpers.WriteJpk(folder, "b.xml");

            // Without a file name every file in the folder is sent. The document type argument
            // reaches the gateway as DocumentType of each session.
            Run("JPKAH");

            Assert.Empty(Directory.GetFiles(folder));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "Archiwum")).Length);
            foreach (string file in new[] { "a.xml", "b.xml" })
            {
                Assert.Equal("200", Value("Upo/" + file + ".status", "Status"));
                Assert.Equal("JPKAH", fixture.Gateway.Sessions[Value("Upo/" + file + ".status", "refId")].DocumentType);
            }
        }

        [Fact]
        public void WrongArgumentsOrMissingFolderSendNothing()
        {
            string path = Helpers.WriteJpk(folder, "a.xml");
            int sessions = fixture.Gateway.Sessions.Count;

            // No argument, an unknown document type and a missing folder each stop with a single
            // message box, whose title is compared exactly as the program shows it.
            Assert.Equal(new[] { "Błąd" }, Run());
            Assert.Equal(new[] { "Błąd parametru" }, Run("XYZ"));
            Settings.Default["JPKsFolder"] = Path.Combine(folder, "brak");
            Assert.Equal(new[] { "Bład" }, Run("JPK"));

            // Nothing reached the gateway and the folder holds only a.xml, so no Upo or Archiwum
            // folder was created either.
            Assert.Equal(sessions, fixture.Gateway.Sessions.Count);
            Assert.Equal(new[] { path }, Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void UnreachableGatewayRenamesTheFileNiewyslane()
        {
            Helpers.WriteJpk(folder, "a.xml");
            // A freshly freed port has no listener, so InitUpload fails to connect. The file keeps
            // its base name with the extension replaced by niewyslane.
            Settings.Default["InitUploadAddress"] = "http://localhost:" + GatewayFixture.FreePort() + "/api/Storage/InitUploadSigned";

            Assert.Equal(new[] { "Wybór certyfikatu", "Błąd połączenia" }, Run("JPK", "a.xml"));

            Assert.Equal(new[] { "a.niewyslane" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public void GatewayErrorIsReportedLoggedAndRenamed()
        {
            Helpers.WriteJpk(folder, "a.xml");
            // An unknown path makes the gateway answer 404. The program both writes a ".blad"
            // report holding that code and renames the document to ".niewyslane".
            Settings.Default["InitUploadAddress"] = "http://localhost:" + fixture.Port + "/api/Storage/Nieznany";

            Run("JPK", "a.xml");

            Assert.Equal(new[] { "a.blad", "a.niewyslane" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("404", Value("a.blad", "Status"));
            Assert.Contains("a.xml Błąd wysyłki", File.ReadAllText(LogFile()));
        }

        [Fact]
        public void StatusErrorAfterTheUploadIsSavedUnderUpo()
        {
            Helpers.WriteJpk(folder, "a.xml");
            // The upload itself succeeds, so the file is archived. Only the status query hits an
            // unknown path, and its 404 is written under Upo as the status report.
            Settings.Default["Status"] = "http://localhost:" + fixture.Port + "/api/Storage/Nieznany/";

            Assert.Equal(new[] { "Wybór certyfikatu", "Błąd połączenia" }, Run("JPK", "a.xml"));

            Assert.Single(Directory.GetFiles(Path.Combine(folder, "Archiwum")));
            Assert.Equal("404", Value("Upo/a.xml.status", "Status"));
        }
    }
}
