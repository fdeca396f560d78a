/*
 * Tests the installer's app-settings custom actions against files written into a temporary folder.
 * Each Get action reads appsettings.json, or the legacy .config files when only those exist, and
 * fills session properties; each Set action splits a semicolon-separated CustomActionData string
 * and rewrites appsettings.json. An Installer is built from NAME=value property strings, runs one
 * action, and then exposes the return code, the properties and the logged messages. The legacy
 * tests run once with no HTTPS binding, expecting failure, and again inside a binding made by
 * sslBinding.
 */
using System;
using System.IO;
using Cyvavo.InstallerCustomAction.CustomActions;
using Cyvavo.InstallerCustomAction.PropertyFolder;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    public class AppSettingActionsTests
    {
        /// <summary>
        /// Client settings with AppServerConnection on port 9765, which differs from the 8765 the
        /// tests pass in; names and strings are single-quoted, which Json.NET's JObject.Parse
        /// accepts.
        /// </summary>
        private const string ClientJson =
            "{'AspeCyvavo':{'Language':'en-US','Heartbeat':{'NotificationDelay':'30'},'Vendor':'ACME','AppServerConnection':{'Address':'https://app01:9765'}}}";

        /// <summary>
        /// NetworkLogStorage has an empty Path on purpose; the empty-log-folder test relies on it.
        /// Doubled backslashes are JSON escapes, so '\\\\srv\\shared' in this verbatim string
        /// parses to \\srv\shared.
        /// </summary>
        private const string AppServerJson =
            @"{'EndPoint':{'Url':'https://app01:8765','CertificateThumbprint':'0123456789ABCDEF0123456789ABCDEF01234567'},
               'AspeCyvavo':{'DataServerConnection':{'Address':'https://data01:8766'},'SessionCleanup':{'CheckInterval':'5','SessionTimeout':'30'},
               'DefaultLDAP':'corp.example','LicenseInfo':{'Type':'Network'},'SharedStorage':{'Path':'\\\\srv\\shared'},
               'FileStorage':{'Path':'D:\\storage'},'NetworkLogStorage':{'Path':''}}}";

        /// <summary>
        /// Both connection strings use SQL logins (Integrated Security=False, User ID=cyv), and one
        /// test swaps in SSPI through Replace, so keep that exact substring.
        /// </summary>
        private const string DataServerJson =
            @"{'EndPoint':{'Url':'https://data01:8766','CertificateThumbprint':'89ABCDEF0123456789ABCDEF0123456789ABCDEF'},
               'AspeCyvavo':{'SharedStorage':{'Path':'\\\\srv\\shared'},'NetworkLogStorage':{'Path':'E:\\logs'},'AllowedAddresses':{'IpAddress':'10.0.0.5'},
               'CoreDatabases':{'cyvavo_master':{'connectionString':'Data Source=SQL01\\CYVAVO;Initial Catalog=cyvavo_master;Integrated Security=False;User ID=cyv;Password=pw'},
                                'cyvavo_cs':{'connectionString':'Data Source=SQL01\\CYVAVO;Initial Catalog=cyvavo_cs;Integrated Security=False;User ID=cyv;Password=pw'}}}}";

        /// <summary>
        /// Legacy client config: language cs-CZ and notification_delay 45 are the values the local
        /// Get test expects to surface.
        /// </summary>
        private const string ClientConfig =
            @"<configuration><appSettings><add key='discoveryEndpointAddress' value='net.tcp://localhost:8765/Discovery'/></appSettings>
              <custom_configuration><language id='cs-CZ'/><client_alive notification_delay='45'/><vendor name='ACME'/></custom_configuration></configuration>";

        private const string AppServerConfig =
            @"<configuration><custom_configuration><shared_storage path='\\srv\shared'/><file_storage path='D:\storage'/>
              <client_alive session_timeout='30' check_delay='5'/><default_ldap ldap='corp.example'/><license_info type='Network'/></custom_configuration></configuration>";

        /// <summary>
        /// The single legacy connection uses Windows authentication, which is why the legacy
        /// data-server tests expect SQL_CON_WINLOGIN "1".
        /// </summary>
        private const string DataServerConnections =
            @"<connectionStrings><add name='cyvavo_master' connectionString='Data Source=SQL01\CYVAVO;Initial Catalog=cyvavo_master;Integrated Security=True'/></connectionStrings>";

        /// <summary>
        /// Lists two allowed addresses; the tests expect ALLOWED_ADDRESS to take the first one,
        /// 10.0.0.5.
        /// </summary>
        private const string DataServerConfig =
            @"<configuration><custom_configuration><shared_storage path='\\srv\shared'/>
              <allowed_addresses><add ip_address='10.0.0.5'/><add ip_address='10.0.0.6'/></allowed_addresses></custom_configuration></configuration>";

        /// <summary>
        /// Builds a legacy AppDiscovery.config body. The host and port in the announcement address
        /// are what the actions read back, and the port also picks the SSL binding to look up.
        /// </summary>
        private static string discovery(string address) =>
            $"<appSettings><add key='announcementEndpointAddress' value='{address}'/></appSettings>";

        private static TestKey sslBinding(string ipPort, string thumbprint)
        {
            TestKey binding = new TestKey(@"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo\" + ipPort);
            // A thumbprint is 40 hex characters, so it becomes 20 bytes.
            byte[] hash = new byte[20];
            for (int i = 0; i < hash.Length; i++)
            {
                // Each pass takes two characters: for "00112233…", i=0 reads "00" as 0x00 and i=1
                // reads "11" as 0x11, up to i=19 reading characters 38–39.
                hash[i] = Convert.ToByte(thumbprint.Substring(i * 2, 2), 16);
            }
            // Stored as raw bytes; the stub prints them lowercase without dashes, which is why the
            // assertions expect lowercase hashes.
            binding.Key.SetValue("SslCertHash", hash, RegistryValueKind.Binary);
            // netsh is another process, so the value has to reach the registry's files.
            binding.Key.Flush();
            return binding;
        }

        [Fact]
        public void GetClientAppSettingsKeepsFileValuesWhereTheSessionHasDefaults()
        {
            using (TestFolder folder = new TestFolder())
            {
                folder.Write("appsettings.json", ClientJson);
                Installer installer = new Installer("APPDIR=" + folder.Path, "APP_SERVER_PORT=8765", "CLIENT_LANGUAGE=de-DE", "HEARTBEAT_NOTIFICATION_DELAY=60");

                Assert.Equal(0, installer.Run(AppSettingActions.GetClientAppSettings));
                Assert.Equal("app01", installer["APP_SERVER_NAME"]);
                Assert.Equal("9765", installer["APP_SERVER_PORT"]);
                Assert.Equal("de-DE", installer["CLIENT_LANGUAGE"]);
                Assert.Equal("30", installer["HEARTBEAT_NOTIFICATION_DELAY"]);
                Assert.Equal("ACME", installer["VENDOR"]);
                // The action also writes the installer's client snapshot, which must carry the
                // session language de-DE.
                Assert.Equal("de-DE", (string)JObject.Parse(File.ReadAllText(CommonNames.InstallerClientJson))["Language"]);
            }
        }

        /// <summary>
        /// The first Get run prepares the state the Set run reads. In the CustomActionData, the
        /// fields after the folder are host, port, language, delay and vendor, followed by the mode
        /// Change.
        /// </summary>
        [Fact]
        public void SetClientAppSettingsPrefersTheSnapshotInMaintenance()
        {
            using (TestFolder folder = new TestFolder())
            {
                string json = folder.Write("appsettings.json", ClientJson);
                Assert.Equal(0, new Installer("APPDIR=" + folder.Path, "APP_SERVER_PORT=8765", "CLIENT_LANGUAGE=cs-CZ", "HEARTBEAT_NOTIFICATION_DELAY=60")
                    .Run(AppSettingActions.GetClientAppSettings));
                Installer installer = new Installer($"CustomActionData={folder.Path};other;9765;fr-FR;30;ACME;Change;");

                Assert.Equal(0, installer.Run(AppSettingActions.SetClientAppSettings));
                JObject written = JObject.Parse(File.ReadAllText(json));
                // The passed host "other" and language fr-FR do not reach the file; it keeps app01
                // and en-US, and an INFO message reports that APP_SERVER_NAME was corrected from
                // the configuration.
                Assert.Equal("https://app01:9765", (string)written["AspeCyvavo"]["AppServerConnection"]["Address"]);
                Assert.Equal("en-US", (string)written["AspeCyvavo"]["Language"]);
                Assert.Contains("[INCORRECT PROPERTY PASSING]: Hodnota vlastnosti APP_SERVER_NAME se nepřevedla z advanced installeru a byla opravena přes konfiguraci.",
                    installer.Messages("INFO"));
            }
        }

        /// <summary>
        /// The empty NetworkLogStorage path in AppServerJson makes the action set the flag to "1"
        /// and substitute DefaultValues.NetworkLogStorage.
        /// </summary>
        [Fact]
        public void GetAppServerAppSettingsFillsAnEmptyLogFolderWithTheDefault()
        {
            using (TestFolder folder = new TestFolder())
            {
                folder.Write("appsettings.json", AppServerJson);
                Installer installer = new Installer("APPDIR=" + folder.Path);

                Assert.Equal(0, installer.Run(AppSettingActions.GetAppServerAppSettings));
                Assert.Equal("data01", installer["DATA_SERVER_NAME"]);
                // The thumbprint is taken from the JSON as written, in uppercase, with no netsh
                // lookup.
                Assert.Equal("0123456789ABCDEF0123456789ABCDEF01234567", installer["CERTIFICATE_HASH"]);
                Assert.Equal(@"\\srv\shared", installer["SHARED_FOLDER"]);
                Assert.Equal("1", installer["IS_NETWORK_LOG_STORAGE_EMPTY"]);
                Assert.Equal(DefaultValues.NetworkLogStorage, installer["NETWORK_LOG_STORAGE"]);
            }
        }

        [Fact]
        public void GetAppServerAppSettingsReadsTheLegacyFilesAndTheHttpsBinding()
        {
            using (TestFolder folder = new TestFolder())
            {
                folder.Write("AppDiscovery.config", discovery("net.tcp://app01:8765/Announcement"));
                folder.Write("CyvaVo.AppServer.WindowsService.exe.config", AppServerConfig);

                Installer unbound = new Installer("APPDIR=" + folder.Path);
                Assert.Equal(1, unbound.Run(AppSettingActions.GetAppServerAppSettings));
                Assert.Contains(unbound.Messages("INFO"), m => m.Contains("Chyba při načítání SSL certifikátu pro port 8765."));

                using (sslBinding("0.0.0.0:8765", "00112233445566778899AABBCCDDEEFF00112233"))
                {
                    Installer installer = new Installer("APPDIR=" + folder.Path);

                    Assert.Equal(0, installer.Run(AppSettingActions.GetAppServerAppSettings));
                    // With the binding in place, the hash comes back lowercase as the stub prints
                    // it. SESSION_DELAY and SESSION_TIMEOUT come from check_delay='5' and
                    // session_timeout='30' in client_alive.
                    Assert.Equal("00112233445566778899aabbccddeeff00112233", installer["CERTIFICATE_HASH"]);
                    Assert.Equal("app01", installer["DATA_SERVER_NAME"]);
                    Assert.Equal("8766", installer["DATA_SERVER_PORT"]);
                    Assert.Equal("5", installer["SESSION_DELAY"]);
                    Assert.Equal("30", installer["SESSION_TIMEOUT"]);
                }
            }
        }

        [Fact]
        public void SetAppServerAppSettingsWritesTheGivenValues()
        {
            using (TestFolder folder = new TestFolder())
            {
                string json = folder.Write("appsettings.json", AppServerJson);
                // The CustomActionData fields after the folder are: app host and port, data host
                // and port, thumbprint, two timing values, domain, license type, and the shared,
                // file and network-log paths, followed by empty trailing fields.
                Installer installer = new Installer($@"CustomActionData={folder.Path};app02;8765;data02;8767;FFEE;10;60;corp;Local;\\srv\s;D:\st;E:\log;;");

                Assert.Equal(0, installer.Run(AppSettingActions.SetAppServerAppSettings));
                JObject written = JObject.Parse(File.ReadAllText(json));
                Assert.Equal("https://app02:8765", (string)written["EndPoint"]["Url"]);
                Assert.Equal("FFEE", (string)written["EndPoint"]["CertificateThumbprint"]);
                Assert.Equal("https://data02:8767", (string)written["AspeCyvavo"]["DataServerConnection"]["Address"]);
                Assert.Equal(@"E:\log", (string)written["AspeCyvavo"]["NetworkLogStorage"]["Path"]);
            }
        }

        /// <summary>
        /// The connection string is split into its parts: Data Source gives the server name,
        /// Integrated Security=False gives WINLOGIN "0", and User ID gives the user name. The port
        /// 8766 comes from the EndPoint URL.
        /// </summary>
        [Fact]
        public void GetDataServerAppSettingsReadsTheConnection()
        {
            using (TestFolder folder = new TestFolder())
            {
                folder.Write("appsettings.json", DataServerJson);
                Installer installer = new Installer("APPDIR=" + folder.Path);

                Assert.Equal(0, installer.Run(AppSettingActions.GetDataServerAppSettings));
                Assert.Equal(@"SQL01\CYVAVO", installer["SQL_CON_SERVERNAME"]);
                Assert.Equal("0", installer["SQL_CON_WINLOGIN"]);
                Assert.Equal("cyv", installer["SQL_CON_USERNAME"]);
                Assert.Equal("8766", installer["DATA_SERVER_PORT"]);
                Assert.Equal("10.0.0.5", installer["ALLOWED_ADDRESS"]);
                Assert.Equal("0", installer["IS_NETWORK_LOG_STORAGE_EMPTY"]);

                // Rewrites the same file with Integrated Security=SSPI to show that SSPI also
                // counts as a Windows login.
                folder.Write("appsettings.json", DataServerJson.Replace("Integrated Security=False", "Integrated Security=SSPI"));
                Installer windowsLogin = new Installer("APPDIR=" + folder.Path);
                Assert.Equal(0, windowsLogin.Run(AppSettingActions.GetDataServerAppSettings));
                Assert.Equal("1", windowsLogin["SQL_CON_WINLOGIN"]);
            }
        }

        [Fact]
        public void GetDataServerAppSettingsReadsTheLegacyFilesAndTheHttpsBinding()
        {
            using (TestFolder folder = new TestFolder())
            {
                folder.Write("AppConnections.config", DataServerConnections);
                folder.Write("AppDiscovery.config", discovery("net.tcp://data01:9766/Announcement"));
                folder.Write("CyvaVo.DataServer.WindowsService.exe.config", DataServerConfig);

                Installer unbound = new Installer("APPDIR=" + folder.Path);
                Assert.Equal(1, unbound.Run(AppSettingActions.GetDataServerAppSettings));
                Assert.Contains(unbound.Messages("INFO"), m => m.Contains("Chyba při načítání SSL certifikátu pro port 9766."));

                using (sslBinding("0.0.0.0:9766", "FFEEDDCCBBAA99887766554433221100FFEEDDCC"))
                {
                    Installer installer = new Installer("APPDIR=" + folder.Path);

                    Assert.Equal(0, installer.Run(AppSettingActions.GetDataServerAppSettings));
                    Assert.Equal("ffeeddccbbaa99887766554433221100ffeeddcc", installer["CERTIFICATE_HASH"]);
                    Assert.Equal("8766", installer["DATA_SERVER_PORT"]);
                    Assert.Equal("1", installer["SQL_CON_WINLOGIN"]);
                    Assert.Equal("10.0.0.5", installer["ALLOWED_ADDRESS"]);
                }
            }
        }

        [Fact]
        public void SetDataServerAppSettingsWritesTheChosenAuthentication()
        {
            using (TestFolder folder = new TestFolder())
            {
                string json = folder.Write("appsettings.json", DataServerJson);
                // Field 8 is 1 and field 13 is 0, which yields a Windows-authenticated cyvavo_cs
                // connection on this machine's CYVAVO instance (field 9). The sqlLogin run
                // reverses the two flags and expects server SQL02 (field 10) with user u and
                // password p (fields 11–12).
                Installer installer = new Installer($@"CustomActionData={folder.Path};data02;8766;HASH;\\srv\s;E:\log;10.0.0.9;1;CYVAVO;SQL02;u;p;0;;");

                Assert.Equal(0, installer.Run(AppSettingActions.SetDataServerAppSettings));
                JObject databases = (JObject)JObject.Parse(File.ReadAllText(json))["AspeCyvavo"]["CoreDatabases"];
                Assert.Equal($@"Data Source={Environment.MachineName}\CYVAVO;Initial Catalog=cyvavo_cs;Integrated Security=True",
                    (string)databases["cyvavo_cs"]["connectionString"]);
                Assert.Equal("10.0.0.9", (string)JObject.Parse(File.ReadAllText(json))["AspeCyvavo"]["AllowedAddresses"]["IpAddress"]);

                Installer sqlLogin = new Installer($@"CustomActionData={folder.Path};data02;8766;HASH;\\srv\s;E:\log;10.0.0.9;0;CYVAVO;SQL02;u;p;1;;");
                Assert.Equal(0, sqlLogin.Run(AppSettingActions.SetDataServerAppSettings));
                Assert.Equal("Data Source=SQL02;Initial Catalog=cyvavo_cs;User ID=u;Password=p",
                    (string)JObject.Parse(File.ReadAllText(json))["AspeCyvavo"]["CoreDatabases"]["cyvavo_cs"]["connectionString"]);
            }
        }

        /// <summary>
        /// Lays out the legacy Client, App Server and Data Server folders. LOCAL_SERVER_NAME is the
        /// discovery host, and the data server's announcement port 8766 must land in the
        /// installer's app-server snapshot.
        /// </summary>
        [Fact]
        public void GetLocalAppSettingsReadsAllThreeComponents()
        {
            using (TestFolder folder = new TestFolder())
            {
                writeLocalLegacyInstall(folder);
                Installer installer = new Installer("APPDIR=" + folder.Path);

                Assert.Equal(0, installer.Run(AppSettingActions.GetLocalAppSettings));
                Assert.Equal("localhost", installer["LOCAL_SERVER_NAME"]);
                Assert.Equal("45", installer["HEARTBEAT_NOTIFICATION_DELAY"]);
                Assert.Equal("corp.example", installer["DOMAIN_NAME"]);
                Assert.Equal(@"SQL01\CYVAVO", installer["SQL_INSTANCENAME"]);
                Assert.Equal("10.0.0.5", installer["ALLOWED_ADDRESS"]);
                Assert.Equal("8766", (string)JObject.Parse(File.ReadAllText(CommonNames.InstallerAppServerJson))["DataServerPort"]);
            }
        }

        /// <summary>
        /// The Get run first fills the snapshots. The Set run then passes domain other.example
        /// where the legacy files hold corp.example, and it must log the DOMAIN_NAME correction and
        /// the missing-client-configuration message and return 1.
        /// </summary>
        [Fact]
        public void SetLocalAppSettingsNeedsTheClientConfiguration()
        {
            using (TestFolder folder = new TestFolder())
            {
                writeLocalLegacyInstall(folder);
                Assert.Equal(0, new Installer("APPDIR=" + folder.Path).Run(AppSettingActions.GetLocalAppSettings));
                Installer installer = new Installer($@"CustomActionData={folder.Path};localhost;8765;8766;cs-CZ;45;ACME;5;30;other.example;Network;\\srv\shared;D:\storage;{DefaultValues.NetworkLogStorage};10.0.0.5;CYVAVO;;1");

                Assert.Equal(1, installer.Run(AppSettingActions.SetLocalAppSettings));
                string[] messages = installer.Messages("INFO");
                Assert.Contains(messages, m => m.Contains("Hodnota vlastnosti DOMAIN_NAME se nepřevedla"));
                Assert.Contains(messages, m => m.Contains("Konfigurační soubor klienta se nepodařilo nelézt!"));
            }
        }

        /// <summary>
        /// Writes one legacy install per component subfolder: the app server announces port 8765
        /// and the data server 8766, both on localhost.
        /// </summary>
        private static void writeLocalLegacyInstall(TestFolder folder)
        {
            folder.Write(@"Client/CyvaVo.Client.exe.config", ClientConfig);
            folder.Write(@"App Server/AppDiscovery.config", discovery("net.tcp://localhost:8765/Announcement"));
            folder.Write(@"App Server/CyvaVo.AppServer.WindowsService.exe.config", AppServerConfig);
            folder.Write(@"Data Server/AppConnections.config", DataServerConnections);
            folder.Write(@"Data Server/AppDiscovery.config", discovery("net.tcp://localhost:8766/Announcement"));
            folder.Write(@"Data Server/CyvaVo.DataServer.WindowsService.exe.config", DataServerConfig);
        }
    }
}
