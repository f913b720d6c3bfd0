/*
 * Edits text-based deployment files by matching regular expressions and substituting values taken
 * from Program's settings. Two groups of routines work on zip archives opened in update mode. They
 * read each matching entry as text, rewrite it through ChangeFile, then delete the entry and write
 * it back under the same name with SaveFile. The other routines read a plain file completely,
 * close it, and overwrite it. ChangeFile both logs every match it replaces and performs the
 * replacement, and the colour helpers report each file as modified, skipped or not found.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Linq;

namespace RallaRen.AppRepackager
{
    public static class Util
    {
        /// <summary>
        /// Method for processing Sharepoint App .app file
        /// </summary>
        public static void ProcessApp(string fileLocation)
        {
            // In update mode, ZipArchive writes all changes when it is disposed. The using block
            // disposes it even when an exception leaves it, so edits made before a failure are
            // still written.
            using (var fileStream = new FileStream(fileLocation, FileMode.Open))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
            {
                // The manifest is edited first, and a package without AppManifest.xml throws
                // before any web part or feature file is touched.
                ChangeAppManifest(archive);
                ChangeWebPartsFiles(archive);
                // Feature Ids are rewritten only when a feature ID is configured.
                if (!String.IsNullOrEmpty(Program.featureID))
                {
                    ChangeFeaturesFiles(archive);
                }
            }
        }

        /// <summary>
        /// Method for changing the WebParts in the Sharepoint App .app file
        /// </summary>
        private static void ChangeWebPartsFiles(ZipArchive archive)
        {
            string itemContent = string.Empty, itemFullName = string.Empty;
            // The entries are copied to a list because the loop deletes and creates entries, and
            // the live Entries collection cannot change during enumeration. The name test is
            // case-sensitive: "Elements.xml" is not selected.
            var webPartsFiles = archive.Entries.Where(x => x.Name.EndsWith(".xml") && x.Name.Contains("elements")).ToList();
            if (!webPartsFiles.Any())
            {
                NotFoundMessage("elements");
                return;
            }

            foreach (var item in webPartsFiles)
            {
                itemFullName = item.FullName;
                using (var reader = new StreamReader(item.Open()))
                {
                    itemContent = reader.ReadToEnd();
                }

                // The old server address is used as a regex pattern. A null setting makes Regex
                // throw ArgumentNullException, which Main catches.
                if (Regex.IsMatch(itemContent, Program.serverAddressToBeReplaced))
                {
                    ModifiedMessage(itemFullName);
                    itemContent = ChangeFile(itemContent, Program.serverAddressToBeReplaced, Program.newServerAddress, "{0}");
                    // The old entry must be deleted before SaveFile, or the archive would hold two
                    // entries with the same name.
                    item.Delete();
                    SaveFile(archive, itemContent, itemFullName);
                }
                else
                {
                    SkippedMessage(itemFullName);
                }
                Console.Write(Environment.NewLine);
            }
        }

        /// <summary>
        /// Method for changing the Features Files in the Sharepoint App .app file
        /// </summary>
        private static void ChangeFeaturesFiles(ZipArchive archive)
        {
            string itemContent = string.Empty, itemFullName = string.Empty;
            // This selects any .xml entry whose file name contains "feature", wherever it sits in
            // the package.
            var featuresFiles = archive.Entries.Where(x => x.Name.EndsWith(".xml") && x.Name.Contains("feature")).ToList();
            if (!featuresFiles.Any())
            {
                NotFoundMessage("feature");
                return;
            }

            foreach (var item in featuresFiles)
            {
                itemFullName = item.FullName;
                using (var reader = new StreamReader(item.Open()))
                {
                    itemContent = reader.ReadToEnd();
                }

                if (Regex.IsMatch(itemContent, " Id="))
                {
                    ModifiedMessage(itemFullName);
                    // Every Id attribute in the file gets the same value. For example, with
                    // feature ID F, both ` Id="a"` and ` Id="b"` become ` Id="F"`. The leading
                    // space keeps attributes such as ProductId from matching.
                    itemContent = ChangeFile(itemContent, " Id=\"[^\"]*\"", Program.featureID, " Id=\"{0}\"");
                    item.Delete();
                    SaveFile(archive, itemContent, itemFullName);
                }
                else
                {
                    SkippedMessage(itemFullName);
                }
                Console.Write(Environment.NewLine);
            }
        }

        /// <summary>
        /// Method for changing the AppManifest in the Sharepoint App .app file
        /// </summary>
        private static void ChangeAppManifest(ZipArchive archive)
        {
            string itemContent = string.Empty, itemFullName = string.Empty;
            // GetEntry matches the exact path "AppManifest.xml" at the archive root. If there is
            // no such entry it returns null, and the next line throws NullReferenceException.
            ZipArchiveEntry item = archive.GetEntry("AppManifest.xml");
            itemFullName = item.FullName;
            ModifiedMessage(itemFullName);
            using (var reader = new StreamReader(item.Open()))
            {
                itemContent = reader.ReadToEnd();
            }
            // The leading space in the pattern keeps longer attribute names out. For example,
            // `DisplayName="x"` is left alone, while every standalone ` Name="..."` becomes the
            // add-in name.
            itemContent = ChangeFile(itemContent, " Name=\"[^\"]*\"", Program.addInName, " Name=\"{0}\"");
            // The class [^</] excludes both '<' and '/'. A title that contains '/' is therefore
            // not matched and keeps its old text.
            itemContent = ChangeFile(itemContent, "<Title>[^</]*</Title>", Program.addInName, "<Title>{0}</Title>");
            itemContent = ChangeFile(itemContent, " ProductID=\"[^\"]*\"", Program.productID, " ProductID=\"{0}\"");
            itemContent = ChangeFile(itemContent, " ClientId=\"[^\"]*\"", Program.clientID, " ClientId=\"{0}\"");
            // A null version still takes this branch. String.Format renders null as empty, which
            // produces ` Version=""`.
            if (Program.version != "")
            {
                itemContent = ChangeFile(itemContent, " Version=\"[^\"]*\"", Program.version, " Version=\"{0}\"");
            }
            // The server address is replaced last, so it also catches any occurrence of the old
            // address that came in through the values substituted above.
            itemContent = ChangeFile(itemContent, Program.serverAddressToBeReplaced, Program.newServerAddress, "{0}");
            item.Delete();
            SaveFile(archive, itemContent, itemFullName);
            Console.Write(Environment.NewLine);
        }

        #region SmartPreviewsZipArchive

        /// <summary>
        /// Method for processing SmartPreviewsZipArchive .zip file
        /// </summary>
        public static void ProcessZipPackage(string zipLocation)
        {
            using (var fileStream = new FileStream(zipLocation, FileMode.Open))
            using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Update))
            {
                // Display templates are processed first, then the script file, and Web.config
                // last. A missing Web.config throws only after the first two have been edited.
                ChangeDisplayTemplates(archive);
                ChangeJsFile(archive);
                ChangeWebConfigFile(archive);
            }
        }

        /// <summary>
        /// Method for changing the WebConfig file in the SmartPreviewsZipArchive .zip file
        /// </summary>
        private static void ChangeWebConfigFile(ZipArchive archive)
        {
            // First throws InvalidOperationException if no entry is named exactly "Web.config". If
            // several folders contain one, only the first is edited.
            var item = archive.Entries.First(x => x.Name == "Web.config");
            string itemContent, itemFullName, configLabel;
            using (var reader = new StreamReader(item.Open()))
            {
                itemContent = reader.ReadToEnd();
            }
            itemFullName = item.FullName;
            ModifiedMessage(itemFullName);
            // The label forms the start of the key element. For example, label "Id" gives the
            // pattern `<add key="Id" value="[^"]*"`.
            if (!string.IsNullOrEmpty(Program.clientIDLabel))
                configLabel = string.Format("<add key=\"{0}\" ",Program.clientIDLabel);
            else
                configLabel = "<add key=\"ClientId\" ";
            itemContent = ChangeFile(itemContent, configLabel + "value=\"[^\"]*\"", Program.clientID, configLabel + "value=\"{0}\"");
            if (!string.IsNullOrEmpty(Program.clientSecretIDLabel))
                configLabel = string.Format("<add key=\"{0}\" ",Program.clientSecretIDLabel);
            else
                configLabel = "<add key=\"ClientSecret\" ";
            itemContent = ChangeFile(itemContent, configLabel + "value=\"[^\"]*\"", Program.clientSecretID, configLabel + "value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"HostedAppHostNameOverride\" value=\"[^\"]*\"", Program.hostedAppHostNameOverride, "<add key=\"HostedAppHostNameOverride\" value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"Microsoft.ServiceBus.ConnectionString\" value=\"[^\"]*\"", Program.ServiceBusConnectionString, "<add key=\"Microsoft.ServiceBus.ConnectionString\" value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"Microsoft.TableStorage.ConnectionString\" value=\"[^\"]*\"", Program.TableStorageConnectionString, "<add key=\"Microsoft.TableStorage.ConnectionString\" value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"SetupMode\" value=\"[^\"]*\"", Program.SetupMode, "<add key=\"SetupMode\" value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"SmartHubAddress\" value=\"[^\"]*\"", Program.SmartHubAddress, "<add key=\"SmartHubAddress\" value=\"{0}\"");
            itemContent = ChangeFile(itemContent, "<add key=\"CacheMode\" value=\"[^\"]*\"", Program.CacheMode, "<add key=\"CacheMode\" value=\"{0}\"");
            // For "RedisStore", the mapTo attribute becomes
            // `mapTo="SmartPreviewAppWeb.Caching.RedisStore, RallaRen.SmartPreviewsHybrid.Cloud"`.
            // Any other cache mode leaves the mapping unchanged.
            if(Program.CacheMode == "RedisStore")
                itemContent = ChangeFile(itemContent, "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"[^\"]*\"", "SmartPreviewAppWeb.Caching.RedisStore", "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"{0}, RallaRen.SmartPreviewsHybrid.Cloud\"");
            else if(Program.CacheMode == "InMemoryStore")
                itemContent = ChangeFile(itemContent, "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"[^\"]*\"", "SmartPreviewAppWeb.Caching.InMemoryStore", "<type type=\"SmartPreviewAppWeb.Caching.ICachingStore, RallaRen.SmartPreviewsHybrid.Cloud\" mapTo=\"{0}, RallaRen.SmartPreviewsHybrid.Cloud\"");
            itemContent = ChangeFile(itemContent, "<add key=\"RedisCache\" value=\"[^\"]*\"", Program.RedisCacheConnectionString, "<add key=\"RedisCache\" value=\"{0}\"");
            // Running this last also rewrites the old address inside values inserted above.
            itemContent = ChangeFile(itemContent, Program.serverAddressToBeReplaced, Program.newServerAddress, "{0}");
            item.Delete();
            SaveFile(archive, itemContent, itemFullName);
            Console.Write(Environment.NewLine);
        }
        
        /// <summary>
        /// Method for changing the app.js file in the SmartPreviewsZipArchive .zip file
        /// </summary>
        private static void ChangeJsFile(ZipArchive archive)
        {
            // "app.js" wins over "pax-ws.js". Only the first entry with the chosen name is edited,
            // and when neither exists the method returns without printing anything.
            var item = archive.Entries.FirstOrDefault(x => x.Name == "app.js") ?? archive.Entries.FirstOrDefault(x => x.Name == "pax-ws.js");
            if(item == null) return;
            
            string itemContent = string.Empty, itemFullName = string.Empty;
            using (var reader = new StreamReader(item.Open()))
            {
                itemContent = reader.ReadToEnd();
            }
            itemFullName = item.FullName;
            var hasServerAddress = Regex.IsMatch(itemContent, Program.serverAddressToBeReplaced);
            // The pattern matches the first string argument of the call. For example, `
            // buildAppRedirectUrl("old",` becomes ` buildAppRedirectUrl("<client id>",`.
            var hasAppRedirectUrl = Regex.IsMatch(itemContent, " buildAppRedirectUrl\\(\"[^\"]*\",");
            if (hasServerAddress || hasAppRedirectUrl)
            {
                ModifiedMessage(itemFullName);
                // If either pattern is present, both replacements run. A pattern with no match
                // leaves the text unchanged.
                itemContent = ChangeFile(itemContent, Program.serverAddressToBeReplaced, Program.newServerAddress, "{0}");
                itemContent = ChangeFile(itemContent, " buildAppRedirectUrl\\(\"[^\"]*\",", Program.clientID, " buildAppRedirectUrl(\"{0}\",");
                item.Delete();
                SaveFile(archive, itemContent, itemFullName);
            }
            else
            {
                SkippedMessage(itemFullName);
            }
            Console.Write(Environment.NewLine);
        }

        /// <summary>
        /// Method for changing the DisplayTemplates files in the SmartPreviewsZipArchive .zip file
        /// </summary>
        private static void ChangeDisplayTemplates(ZipArchive archive)
        {
            // The test uses the full path and a case-sensitive "html" suffix. For example,
            // "Display Templates/Item.html" is selected, but "Item.HTML" is not.
            var items = archive.Entries.Where(x => x.FullName.Contains("Display Templates") && x.FullName.EndsWith("html")).ToList();
            if (!items.Any())
            {
                NotFoundMessage("Display Templates");
                return;
            }

            string itemContent = string.Empty, itemFullName = string.Empty;

            foreach (var item in items)
            {
                using (var reader = new StreamReader(item.Open()))
                {
                    itemContent = reader.ReadToEnd();
                }

                itemFullName = item.FullName;
                if (Regex.IsMatch(itemContent, Program.serverAddressToBeReplaced))
                {
                    ModifiedMessage(itemFullName);
                    itemContent = ChangeFile(itemContent, Program.serverAddressToBeReplaced, Program.newServerAddress, "{0}");
                    item.Delete();
                    SaveFile(archive, itemContent, itemFullName);
                }
                else
                {
                    SkippedMessage(itemFullName);
                }
                Console.Write(Environment.NewLine);
            }
        }
        #endregion

        #region AC 3.0 Content Source

        /// <summary>
        /// Method for changing the ServiceConfiguration.Cloud.cscfg file
        /// </summary>
        public static void ChangeConfigFile(string fileLocation)
        {
            var item = string.Empty;
            // The reader is disposed before the StreamWriter opens the same path. A FileStream
            // opened with FileMode.Open allows other readers only, so opening the writer while it
            // was still open would fail.
            using (var fileStream = new FileStream(fileLocation, FileMode.Open))
            using (var reader = new StreamReader(fileStream))
            {
                item = reader.ReadToEnd();
            }
            ModifiedMessage(fileLocation);
            item = ChangeFile(item, "<Setting name=\"ClientId\" value=\"[^\"]*\"", Program.clientID, "<Setting name=\"ClientId\" value=\"{0}\"");
            item = ChangeFile(item, "<Setting name=\"ClientSecret\" value=\"[^\"]*\"", Program.clientSecretID, "<Setting name=\"ClientSecret\" value=\"{0}\"");
            // The braces are trimmed from the product ID. For example, "{ABC}" becomes "ABC". A
            // missing ProductID setting is null, and Trim then throws.
            item = ChangeFile(item, "<Setting name=\"ProductId\" value=\"[^\"]*\"", Program.productID.Trim(new char[] {'{','}'}), "<Setting name=\"ProductId\" value=\"{0}\"");
            item = ChangeFile(item, "<Setting name=\"HostedAppHostName\" value=\"[^\"]*\"", Program.hostedAppHostNameOverride, "<Setting name=\"HostedAppHostName\" value=\"{0}\"");
            item = ChangeFile(item, "<Setting name=\"StorageConnectionString\" value=\"[^\"]*\"", Program.StorageConnectionString, "<Setting name=\"StorageConnectionString\" value=\"{0}\"");
            item = ChangeFile(item, "<Setting name=\"SqlConnectionString\" value=\"[^\"]*\"", Program.SqlConnectionString, "<Setting name=\"SqlConnectionString\" value=\"{0}\"");
            item = ChangeFile(item, " thumbprint=\"[^\"]*\"", Program.Thumbprint, " thumbprint=\"{0}\"");
            // StreamWriter(path) truncates and replaces the file, and writes UTF-8 without a
            // byte-order mark.
            using (var writer = new StreamWriter(fileLocation))
            {
              writer.Write(item);
            }
            Console.Write(Environment.NewLine);
        }
        #endregion
        
        #region AC 4.0 Content Source

        /// <summary>
        /// Method for changing the AC 4.0 SharePoint add-in Web Config file
        /// </summary>
        public static void ChangeSharePointAddInWebConfigFile(string fileLocation)
        {
            var item = string.Empty;
            using (var fileStream = new FileStream(fileLocation, FileMode.Open))
            using (var reader = new StreamReader(fileStream))
            {
                item = reader.ReadToEnd();
            }
            ModifiedMessage(fileLocation);
            item = ChangeFile(item, "<add key=\"ClientId\" value=\"[^\"]*\"", Program.clientID, "<add key=\"ClientId\" value=\"{0}\"");
            item = ChangeFile(item, "<add key=\"ClientSecret\" value=\"[^\"]*\"", Program.clientSecretID, "<add key=\"ClientSecret\" value=\"{0}\"");
            item = ChangeFile(item, "<add key=\"HostedAppHostName\" value=\"[^\"]*\"", Program.newServerAddress.Replace("https://",""), "<add key=\"HostedAppHostName\" value=\"{0}\"");
            item = ChangeFile(item, "<add key=\"AutoClassifierServiceUrl\" value=\"[^\"]*\"", Program.AutoClassifierServiceUrl, "<add key=\"AutoClassifierServiceUrl\" value=\"{0}\"");
            item = ChangeFile(item, "<add key=\"SPOnlineUrl\" value=\"[^\"]*\"", Program.SPOnlineUrl, "<add key=\"SPOnlineUrl\" value=\"{0}\"");
            item = ChangeFile(item, "<add key=\"HostedAppHostNameOverride\" value=\"[^\"]*\"", Program.hostedAppHostNameOverride, "<add key=\"HostedAppHostNameOverride\" value=\"{0}\"");
            using (var writer = new StreamWriter(fileLocation))
            {
                writer.Write(item);
            }
            Console.Write(Environment.NewLine);
        }

        /// <summary>
        /// Method for changing the AC 4.0 job schedule Config file
        /// </summary>
        internal static void ChangeScheduledJobConfigFile(string fileLocation)
        {
            var item = string.Empty;
            using (var fileStream = new FileStream(fileLocation, FileMode.Open))
            using (var reader = new StreamReader(fileStream))
            {
                item = reader.ReadToEnd();
            }
            ModifiedMessage(fileLocation);
            // Only the hostUrl key is changed, and it is set to the host name override setting.
            item = ChangeFile(item, "<add key=\"hostUrl\" value=\"[^\"]*\"", Program.hostedAppHostNameOverride, "<add key=\"hostUrl\" value=\"{0}\"");
            using (var writer = new StreamWriter(fileLocation))
            {
                writer.Write(item);
            }
            Console.Write(Environment.NewLine);
        }
        #endregion

        #region Common Methods

        /// <summary>
        /// CreateEntry always adds a new entry, so callers delete the old entry first to keep the
        /// name unique. The text is written as UTF-8 without a byte-order mark, and the new entry
        /// goes at the end of the archive.
        /// </summary>
        private static void SaveFile(ZipArchive archive, string itemContent, string itemFullName)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(itemFullName).Open()))
            {
                writer.Write(itemContent);
            }
        }

        /// <summary>
        /// The method logs each match, then replaces all matches with stringFormat filled with
        /// newValue. For example, the pattern ` ProductID="[^"]*"` with value P and format `
        /// ProductID="{0}"` yields ` ProductID="P"`. Regex.Replace treats '$' in the replacement as
        /// a substitution token, so a value such as "a$1" is not inserted literally. A pattern with
        /// no match returns the text unchanged and logs nothing.
        /// </summary>
        private static string ChangeFile(string itemContent, string pattern, string newValue, string stringFormat)
        {
            var regularExpression = new Regex(pattern);
            foreach (Match match in regularExpression.Matches(itemContent))
            {
                Console.WriteLine(" --> Replaced \"{0}\" with \"{1}\"", match.Value, newValue);
            }
            itemContent = regularExpression.Replace(itemContent, String.Format(stringFormat, newValue));
            return itemContent;
        }

        /// <summary>
        /// Each of the three message helpers sets a colour, prints one line, and restores White so
        /// later output keeps the base colour. NotFoundMessage adds an extra blank line because its
        /// callers return without printing their own.
        /// </summary>
        private static void ModifiedMessage(string fileName)
        {
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("Modified file: " + fileName);
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void SkippedMessage(string fileName)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Skiped file: " + fileName);
            Console.ForegroundColor = ConsoleColor.White;
        }

        private static void NotFoundMessage(string fileName)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("File(s) not found: " + fileName + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
        }

        #endregion
    }
}
