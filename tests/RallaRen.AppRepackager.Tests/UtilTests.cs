/*
 * Tests for Util's repackaging routines, checking old values are swapped for new ones in app
 * packages, zip packages and loose config files. Each test writes inputs with MakeFile or MakeZip
 * into a per-instance temporary folder, calls one Util method on that path, and reads the same
 * path back to compare exact text. The module initializer points the configuration system at the
 * tests' own config file before anything else runs, and none of the expected new values are set in
 * this class. Dispose removes the folder after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace RallaRen.AppRepackager.Tests
{
    public class UtilTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets its own fresh temporary
        /// folder and tests never share or overwrite each other's inputs.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("repackager").FullName;

        /// <summary>
        /// Points ConfigurationManager at the tests' App.config before Program is first touched
        /// </summary>
        [ModuleInitializer]
        internal static void UseTestsConfig()
        {
            // A module initializer runs once when the assembly loads, before any test method, so
            // this path is in place before configuration is first read.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", typeof(UtilTests).Assembly.Location + ".config");
        }

        public void Dispose()
        {
            // Deletes recursively, so every file and archive the test created goes with the
            // folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ProcessApp_RetargetsManifestElementsAndFeatures()
        {
            var app = MakeZip("test.app", new Dictionary<string, string>
            {
                ["AppManifest.xml"] = "<App Name=\"OldAddIn\" ProductID=\"{old}\" Version=\"1.0.0.0\"><Properties><Title>OldAddIn</Title><StartPage>https://old.example.com/Home</StartPage></Properties><AppPrincipal><RemoteWebApplication ClientId=\"old-client\" /></AppPrincipal></App>",
                ["Parts/elements.xml"] = "<Elements><Url>https://old.example.com/part</Url></Elements>",
                ["Other/elements2.xml"] = "<Elements><Url>https://elsewhere.example.com</Url></Elements>",
                ["feature1.xml"] = "<Feature Id=\"old-feature\" />",
            });

            // The archive is changed in place: the test reads back the same path it passed in.
            Util.ProcessApp(app);

            var files = ReadZip(app);
            Assert.Equal("<App Name=\"NewAddIn\" ProductID=\"{new-product}\" Version=\"2.0.0.0\"><Properties><Title>NewAddIn</Title><StartPage>https://new.example.com/Home</StartPage></Properties><AppPrincipal><RemoteWebApplication ClientId=\"new-client\" /></AppPrincipal></App>", files["AppManifest.xml"]);
            Assert.Equal("<Elements><Url>https://new.example.com/part</Url></Elements>", files["Parts/elements.xml"]);
            // The entry under Other, whose URL has a different host, is expected to come back
            // unchanged.
            Assert.Equal("<Elements><Url>https://elsewhere.example.com</Url></Elements>", files["Other/elements2.xml"]);
            // Top-level feature XML files are rewritten as well, so the feature id is replaced.
            Assert.Equal("<Feature Id=\"new-feature\" />", files["feature1.xml"]);
        }

        [Fact]
        public void ProcessZipPackage_RetargetsDisplayTemplatesAppJsAndWebConfig()
        {
            var zip = MakeZip("package.zip", new Dictionary<string, string>
            {
                ["Display Templates/Item.html"] = "<script src=\"https://old.example.com/x.js\"></script>",
                ["Scripts/app.js"] = "var u = \"https://old.example.com\"; x = buildAppRedirectUrl(\"old-client\", u);",
                ["Scripts/pax-ws.js"] = "var u = \"https://old.example.com\";",
                ["Web.config"] = "<add key=\"ida:ClientId\" value=\"old\" /><add key=\"ClientSecret\" value=\"old\" />"
                    + "<add key=\"HostedAppHostNameOverride\" value=\"old\" /><add key=\"Microsoft.ServiceBus.ConnectionString\" value=\"old\" />"
                    + "<add key=\"Microsoft.TableStorage.ConnectionString\" value=\"old\" /><add key=\"SetupMode\" value=\"old\" />"
                    + "<add key=\"SmartHubAddress\" value=\"old\" /><add key=\"CacheMode\" value=\"InMemoryStore\" />"
                    + "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"SmartPreviewAppWeb.Caching.InMemoryStore, RallaRen.SmartPreviewsHybrid.Cloud\" />"
                    + "<add key=\"RedisCache\" value=\"old\" /><endpoint address=\"https://old.example.com/svc\" />",
            });

            Util.ProcessZipPackage(zip);

            var files = ReadZip(zip);
            Assert.Equal("<script src=\"https://new.example.com/x.js\"></script>", files["Display Templates/Item.html"]);
            Assert.Equal("var u = \"https://new.example.com\"; x = buildAppRedirectUrl(\"new-client\", u);", files["Scripts/app.js"]);
            // Under Scripts this file is expected untouched, while the test below expects a
            // pax-ws.js at the archive root to be rewritten.
            Assert.Equal("var u = \"https://old.example.com\";", files["Scripts/pax-ws.js"]);
            // Besides the plain key values, CacheMode switching from InMemoryStore to RedisStore
            // must be matched by the type registration's mapTo, and the endpoint address host is
            // replaced too.
            Assert.Equal("<add key=\"ida:ClientId\" value=\"new-client\" /><add key=\"ClientSecret\" value=\"new-secret\" />"
                + "<add key=\"HostedAppHostNameOverride\" value=\"override.example.com\" /><add key=\"Microsoft.ServiceBus.ConnectionString\" value=\"new-bus\" />"
                + "<add key=\"Microsoft.TableStorage.ConnectionString\" value=\"new-table\" /><add key=\"SetupMode\" value=\"Cloud\" />"
                + "<add key=\"SmartHubAddress\" value=\"https://hub.example.com\" /><add key=\"CacheMode\" value=\"RedisStore\" />"
                + "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"SmartPreviewAppWeb.Caching.RedisStore, RallaRen.SmartPreviewsHybrid.Cloud\" />"
                + "<add key=\"RedisCache\" value=\"new-redis\" /><endpoint address=\"https://new.example.com/svc\" />", files["Web.config"]);
        }

        [Fact]
        public void ChangeConfigFile_RetargetsCloudServiceSettings()
        {
            var cscfg = MakeFile("ServiceConfiguration.Cloud.cscfg",
                "<Setting name=\"ClientId\" value=\"old\" /><Setting name=\"ClientSecret\" value=\"old\" /><Setting name=\"ProductId\" value=\"old\" />"
                + "<Setting name=\"HostedAppHostName\" value=\"old\" /><Setting name=\"StorageConnectionString\" value=\"old\" />"
                + "<Setting name=\"SqlConnectionString\" value=\"old\" /><Certificate name=\"SSL\" thumbprint=\"OLDTHUMB\" />");

            Util.ChangeConfigFile(cscfg);

            // Every listed setting plus the SSL certificate thumbprint is replaced; the whole file
            // is compared, so any extra or missed change fails the test.
            Assert.Equal("<Setting name=\"ClientId\" value=\"new-client\" /><Setting name=\"ClientSecret\" value=\"new-secret\" /><Setting name=\"ProductId\" value=\"new-product\" />"
                + "<Setting name=\"HostedAppHostName\" value=\"override.example.com\" /><Setting name=\"StorageConnectionString\" value=\"new-storage\" />"
                + "<Setting name=\"SqlConnectionString\" value=\"new-sql\" /><Certificate name=\"SSL\" thumbprint=\"NEWTHUMB\" />", File.ReadAllText(cscfg));
        }

        [Fact]
        public void ChangeSharePointAddInWebConfigFile_RetargetsAddInSettings()
        {
            var webConfig = MakeFile("Web.config",
                "<add key=\"ClientId\" value=\"old\" /><add key=\"ClientSecret\" value=\"old\" /><add key=\"HostedAppHostName\" value=\"old\" />"
                + "<add key=\"AutoClassifierServiceUrl\" value=\"old\" /><add key=\"SPOnlineUrl\" value=\"old\" /><add key=\"HostedAppHostNameOverride\" value=\"old\" />");

            Util.ChangeSharePointAddInWebConfigFile(webConfig);

            Assert.Equal("<add key=\"ClientId\" value=\"new-client\" /><add key=\"ClientSecret\" value=\"new-secret\" /><add key=\"HostedAppHostName\" value=\"new.example.com\" />"
                + "<add key=\"AutoClassifierServiceUrl\" value=\"https://classifier.example.com\" /><add key=\"SPOnlineUrl\" value=\"https://tenant.example.com\" />"
                + "<add key=\"HostedAppHostNameOverride\" value=\"override.example.com\" />", File.ReadAllText(webConfig));
        }

        [Fact]
        public void ChangeScheduledJobConfigFile_RetargetsHostUrl()
        {
            var jobConfig = MakeFile("App.config", "<add key=\"hostUrl\" value=\"old\" /><add key=\"other\" value=\"old\" />");

            Util.ChangeScheduledJobConfigFile(jobConfig);

            // Only hostUrl is rewritten; the unrelated key keeps its old value, showing the change
            // is limited to that one key.
            Assert.Equal("<add key=\"hostUrl\" value=\"override.example.com\" /><add key=\"other\" value=\"old\" />", File.ReadAllText(jobConfig));
        }

        [Fact]
        public void Packages_MissingManifestOrWebConfigThrow_MissingOptionalFilesAreReported()
        {
            // An .app without AppManifest.xml and a zip without Web.config must fail; ThrowsAny
            // accepts any exception type, including derived ones.
            Assert.ThrowsAny<Exception>(() => Util.ProcessApp(MakeZip("empty.app", new Dictionary<string, string> { ["feature.xml"] = "" })));
            Assert.ThrowsAny<Exception>(() => Util.ProcessZipPackage(MakeZip("empty.zip", new Dictionary<string, string> { ["app.js"] = "" })));

            var app = MakeZip("bare.app", new Dictionary<string, string> { ["AppManifest.xml"] = "<App Name=\"OldAddIn\" />" });
            var zip = MakeZip("bare.zip", new Dictionary<string, string>
            {
                ["pax-ws.js"] = "var u = \"https://old.example.com\";",
                ["Web.config"] = "<add key=\"SetupMode\" value=\"old\" />",
            });
            // Console output is captured because missing optional files are reported there instead
            // of thrown.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Util.ProcessApp(app);
                Util.ProcessZipPackage(zip);
            }
            finally
            {
                // Restored in finally so a throwing call does not leave later code writing into
                // this StringWriter.
                Console.SetOut(console);
            }

            Assert.Contains("File(s) not found: elements", output.ToString());
            Assert.Contains("File(s) not found: feature", output.ToString());
            Assert.Contains("File(s) not found: Display Templates", output.ToString());
            // Even with no elements or feature files, the manifest name is still updated, so
            // missing optional parts do not stop the rest.
            Assert.Equal("<App Name=\"NewAddIn\" />", ReadZip(app)["AppManifest.xml"]);
            Assert.Equal("var u = \"https://new.example.com\";", ReadZip(zip)["pax-ws.js"]);
            // A Web.config with only SetupMode still gets that value replaced; the other keys are
            // simply absent.
            Assert.Equal("<add key=\"SetupMode\" value=\"Cloud\" />", ReadZip(zip)["Web.config"]);
        }

        private string MakeFile(string name, string content)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        private string MakeZip(string name, Dictionary<string, string> entries)
        {
            var path = Path.Combine(folder, name);
            // Disposing each StreamWriter closes its entry stream before the next CreateEntry, and
            // disposing the archive writes the zip to disk.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var entry in entries)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open()))
                    {
                        // StreamWriter's default UTF-8 without a byte order mark keeps the bytes
                        // equal to the string, so exact comparisons after ReadZip hold.
                        writer.Write(entry.Value);
                    }
                }
            }
            return path;
        }

        private static Dictionary<string, string> ReadZip(string path)
        {
            using (var archive = ZipFile.OpenRead(path))
            {
                // Keys are entry full names, such as "Parts/elements.xml"; all entries are read
                // inside the using block, before the archive is closed.
                return archive.Entries.ToDictionary(x => x.FullName, x => new StreamReader(x.Open()).ReadToEnd());
            }
        }
    }
}
