/*
 * Applies environment-specific values from the application settings to a set of deployment
 * artifacts, editing each one in place. Every artifact path comes from its own setting, and Main
 * handles only the artifacts whose path is set. Each small Repackage method resolves its path and
 * prints a heading, then hands the file to the matching Util routine. The routines read the
 * replacement values straight from the static fields below. Any exception stops the run and offers
 * a retry, which starts again from the first artifact.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;


namespace RallaRen.AppRepackager
{
    /// <summary>
    /// The static readonly fields are filled once, when the class is first used. A retry after a
    /// failure therefore reuses the same values even if the configuration file has been edited. A
    /// key that is missing from appSettings gives null rather than an empty string.
    /// </summary>
    class Program
    {
        //Read all application settings from the configuration file
        public static readonly string appLocation = ConfigurationManager.AppSettings["SharepointAppLocation"];
        public static readonly string zipLocation = ConfigurationManager.AppSettings["ZipLocation"];
        public static readonly string configurationLocation = ConfigurationManager.AppSettings["ConfigurationFileLocation"];
        public static readonly string sharePointAddInWebConfigLocation = ConfigurationManager.AppSettings["SharePointAddInWebConfigFileLocation"];
        public static readonly string scheduledAnnotationConfigLocation = ConfigurationManager.AppSettings["ScheduledAnnotationConfigFileLocation"];
        public static readonly string scheduledMMSConfigLocation = ConfigurationManager.AppSettings["ScheduledMMSConfigFileLocation"];
        /// <summary>
        /// Util passes this value to Regex as a pattern, not as literal text, so characters such as
        /// '.' match any character.
        /// </summary>
        public static readonly string serverAddressToBeReplaced = ConfigurationManager.AppSettings["ServerAddressToBeReplaced"];
        public static readonly string newServerAddress = ConfigurationManager.AppSettings["NewServerAddress"];
        public static readonly string clientID = ConfigurationManager.AppSettings["ClientID"];
        public static readonly string clientSecretID = ConfigurationManager.AppSettings["ClientSecretID"];
        public static readonly string productID = ConfigurationManager.AppSettings["ProductID"];
        public static readonly string featureID = ConfigurationManager.AppSettings["FeatureID"];
        /// <summary>
        /// Util skips the Version rewrite only when this value is exactly "". A null value (missing
        /// key) still runs the rewrite.
        /// </summary>
        public static readonly string version = ConfigurationManager.AppSettings["Version"];
        public static readonly string hostedAppHostNameOverride = ConfigurationManager.AppSettings["HostedAppHostNameOverride"];
        public static readonly string addInName = ConfigurationManager.AppSettings["AddInName"];
        public static readonly string StorageConnectionString = ConfigurationManager.AppSettings["StorageConnectionString"];
        public static readonly string SqlConnectionString = ConfigurationManager.AppSettings["SqlConnectionString"];
        public static readonly string Thumbprint = ConfigurationManager.AppSettings["Thumbprint"];
        public static readonly string AutoClassifierServiceUrl = ConfigurationManager.AppSettings["AutoClassifierServiceUrl"];
        public static readonly string SPOnlineUrl = ConfigurationManager.AppSettings["SPOnlineUrl"];
        /// <summary>
        /// When this or the following label is null or empty, Util falls back to the key names
        /// "ClientId" and "ClientSecret".
        /// </summary>
        public static readonly string clientIDLabel = ConfigurationManager.AppSettings["ClientIDLabel"];
        public static readonly string clientSecretIDLabel = ConfigurationManager.AppSettings["ClientSecretIDLabel"];
        public static readonly string ServiceBusConnectionString = ConfigurationManager.AppSettings["Microsoft.ServiceBus.ConnectionString"];
        public static readonly string TableStorageConnectionString = ConfigurationManager.AppSettings["Microsoft.TableStorage.ConnectionString"];
        public static readonly string SetupMode = ConfigurationManager.AppSettings["SetupMode"];
        public static readonly string SmartHubAddress = ConfigurationManager.AppSettings["SmartHubAddress"];
        /// <summary>
        /// Only the values "RedisStore" and "InMemoryStore" change the caching type mapping in
        /// Web.config. Any other value is still written to the CacheMode key.
        /// </summary>
        public static readonly string CacheMode = ConfigurationManager.AppSettings["CacheMode"];
        public static readonly string RedisCacheConnectionString = ConfigurationManager.AppSettings["RedisCacheConnectionString"];
        
        /// <summary>
        /// Main method. Launches the repackaging process and it retry if required.
        /// </summary>
        static void Main(string[] args)
        {
            Console.Title = "RallaRen App Repackager";
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Starting Application..." + Environment.NewLine);
            
            // White is the base colour, and every message helper in Util sets it back after
            // printing.
            Console.ForegroundColor = ConsoleColor.White;

            try
            {
                // Each step runs only when its path setting is neither null nor empty, and the
                // steps always run in this fixed order. If a step throws, the steps after it do
                // not run.
                if (!String.IsNullOrEmpty(appLocation))
                {
                    RepackageSharePointApp();
                }

                if (!String.IsNullOrEmpty(zipLocation))
                {
                    RepackageSmartPreviewsZipArchive();
                }

                if (!String.IsNullOrEmpty(configurationLocation))
                {
                    // This step edits a plain file on disk rather than an archive entry.
                    RepackageAC30CSConfigurationFile();
                }

                if (!String.IsNullOrEmpty(sharePointAddInWebConfigLocation))
                {
                    RepackageAC40SharePointAddInWebConfig();
                }

                // The annotation and MMS config files go through the same Util routine, so both
                // get the same hostUrl rewrite.
                if (!String.IsNullOrEmpty(scheduledAnnotationConfigLocation))
                {
                    RepackageAC40ScheduledAnnotationConfig();
                }

                if (!String.IsNullOrEmpty(scheduledMMSConfigLocation))
                {
                    RepackageAC40ScheduledMMSConfig();
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace of the exception are shown. The files written
                // by earlier steps stay changed.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Operation failed with message: {0}" + Environment.NewLine, ex.Message);
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Stack Trace: {0}" + Environment.NewLine, ex.StackTrace);
                Console.ForegroundColor = ConsoleColor.White;
                Console.WriteLine("Press \"y\" for retry or any key to quit." + Environment.NewLine);
                // Only a lowercase 'y' triggers a retry. Any other key ends the process.
                if (Console.ReadKey().KeyChar == 'y')
                {
                    // The retry calls Main recursively, so every step runs again from the start,
                    // including steps that already finished. Each retry adds one stack frame. The
                    // return stops this outer call from also printing the completion message.
                    Main(new string[] { });
                    return;
                }

                // The process exits with code 0 on this path too.
                Environment.Exit(0);
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Operation Complete!");
            // Waits for a key so the console window stays open until the user has read the output.
            Console.ReadKey();
        }

        /// <summary>
        /// Method for processing Sharepoint App files
        /// </summary>
        private static void RepackageSharePointApp()
        {
            // FullName resolves a relative setting against the current working directory. An
            // invalid path makes FileInfo throw, and Main catches it.
            var appFile = new FileInfo(appLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing App file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            // ProcessApp opens the package for update and rewrites it in place.
            Util.ProcessApp(appFile.FullName);
        }
        
        /// <summary>
        /// Method for processing SmartPreviewsZipArchive files
        /// </summary>
        private static void RepackageSmartPreviewsZipArchive()
        {
            var zipFile = new FileInfo(zipLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing Zip file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            // The zip archive is also rewritten in place.
            Util.ProcessZipPackage(zipFile.FullName);
        }
        
        /// <summary>
        /// Method for processing SmartPreviews Configuration file
        /// </summary>
        private static void RepackageAC30CSConfigurationFile()
        {
            var configFile = new FileInfo(configurationLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing Package Configuration file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            // ChangeConfigFile reads the whole file, then overwrites it at the same path.
            Util.ChangeConfigFile(configFile.FullName);
        }

        /// <summary>
        /// Method for processing AC 4.0 SharePoint add-in Web Config file
        /// </summary>
        private static void RepackageAC40SharePointAddInWebConfig()
        {
            var configFile = new FileInfo(sharePointAddInWebConfigLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing Package Web.Config file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            // This file gets new client credentials, host names and service URLs.
            Util.ChangeSharePointAddInWebConfigFile(configFile.FullName);
        }

        /// <summary>
        ///  Method for processing AC 4.0 Scheduled Annotation Config file
        /// </summary>
        private static void RepackageAC40ScheduledAnnotationConfig()
        {
            var configFile = new FileInfo(scheduledAnnotationConfigLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing Scheduled Annotation Config file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            // The target file is overwritten with the new hostUrl value.
            Util.ChangeScheduledJobConfigFile(configFile.FullName);
        }

        /// <summary>
        /// Method for processing AC 4.0 Scheduled MMS Config file
        /// </summary>
        private static void RepackageAC40ScheduledMMSConfig()
        {
            var configFile = new FileInfo(scheduledMMSConfigLocation);
            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.WriteLine("Changing Scheduled MMS Config file..." + Environment.NewLine);
            Console.ForegroundColor = ConsoleColor.White;
            Util.ChangeScheduledJobConfigFile(configFile.FullName);
        }
    }
}
