/*
 * Holds the fixed names the installer code shares: configuration file names, install subfolder
 * names, the three database names with their full-creation SQL scripts and script folders,
 * per-user JSON data file paths, and the installer property keys in PropertyName. Nothing here
 * computes or checks anything. The only values set at run time are the JSON paths, which are built
 * once from the current user's local application data folder when CommonNames is first touched.
 */
using System;

namespace Cyvavo.InstallerCustomAction.PropertyFolder
{
    /// <summary>
    /// Const values are copied into each calling assembly when it is compiled, so a changed name
    /// reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class CommonNames
    {
        public const string AppSettingsJson = "appsettings.json";

        public const string AppConnectionsConfig = "AppConnections.config";

        public const string AppDiscoveryConfig = "AppDiscovery.config";

        public const string AppConfigDataServer = "CyvaVo.DataServer.WindowsService.exe.config";

        public const string AppConfigAppServer = "CyvaVo.AppServer.WindowsService.exe.config";

        public const string AppConfigClient = "CyvaVo.Client.exe.config";

        public const string ClientFolder = "Client";

        /// <summary>
        /// This name contains a space, as DataServerFolder does, so any command line built from a
        /// path containing it must quote that path.
        /// </summary>
        public const string AppServerFolder = "App Server"; 

        public const string DataServerFolder = "Data Server"; 


        public const string DbCyvavoCSName = "cyvavo_cs";

        public const string DbCyvavoMasterName = "cyvavo_master";

        public const string DbCyvavoDbName = "cyvavo_db";

        public const string DbCyvavoMasterCreateScript = "cyvavo_master_full.sql";

        public const string DbCyvavoCSCreateScript = "cyvavo_cs_full.sql";

        public const string DbCyvavoDbCreateScript = "cyvavo_db_full.sql";

        public const string SqlFolderName = "SqlScripts";

        public const string CyvaVoMasterFolderName = "CyvaVoMaster";

        public const string CyvaVoCsFolderName = "CyvavoCS";

        public const string CyvaVoDbFolderName = "CyvaVoDB";

        /// <summary>
        /// The leading backslash joins this onto the folder path, and the trailing one lets the
        /// file names below be appended directly. Because it is static rather than const, it is
        /// evaluated at run time for whichever user runs the process.
        /// </summary>
        private static string installerAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\IBR\installer\";

        /// <summary>
        /// Static initializers run in declaration order, so installerAppData must stay above these
        /// three fields. If it were moved below them, it would still be null when they are built,
        /// and each path would shrink to the bare file name, e.g. client_data.json relative to the
        /// working directory.
        /// </summary>
        public static string InstallerClientJson = $@"{installerAppData}client_data.json";
        
        public static string InstallerAppServerJson = $@"{installerAppData}app_server_data.json";
        
        public static string InstallerDataServerJson = $@"{installerAppData}data_server_data.json";
    }

    /// <summary>
    /// Installer property keys. Every value is upper-case, which Windows Installer requires for a
    /// property to be public and passed from the UI sequence into execution.
    /// </summary>
    public class PropertyName
    {
        public const string AiComboboxData = @"AI_COMBOBOX_DATA";

        public const string OldProducts = "OLDPRODUCTS";

        public const string AppDir = "APPDIR"; 
        
        public const string SharedFolder = "SHARED_FOLDER";

        public const string StorageFolder = "STORAGE_FOLDER";

        public const string CreateDesktopShortcut = "CREATE_DESKTOP_SHORTCUT";

        public const string NetworkLogStorage = "NETWORK_LOG_STORAGE";

        public const string IsNetworkLogStorageEmpty = "IS_NETWORK_LOG_STORAGE_EMPTY";



        public const string LocalServerName = @"LOCAL_SERVER_NAME";

        public const string AppServerName = @"APP_SERVER_NAME";

        public const string AppServerPort = @"APP_SERVER_PORT";

        public const string DataServerName = @"DATA_SERVER_NAME";

        public const string DataServerPort = @"DATA_SERVER_PORT";

        public const string ServiceUser = "SERVICE_USER";

        public const string AllowedAddress = "ALLOWED_ADDRESS";

        public const string SqlConnectionServerName = @"SQL_CON_SERVERNAME";

        public const string SqlConnectionUserName = @"SQL_CON_USERNAME";

        public const string SqlConnectionUserPassword = @"SQL_CON_USERPASS";

        public const string SqlConnectionWinLogin = @"SQL_CON_WINLOGIN";

        public const string SqlInstall = @"SQL_INSTALL";

        public const string SqlInstallerUse = @"SQL_INSTALLER_USE";

        public const string SqlInstallerUserName = @"SQL_INSTALLER_USERNAME";

        public const string SqlInstallerUserPassword = @"SQL_INSTALLER_USERPASS";

        public const string SqlInstallerWinLogin = @"SQL_INSTALLER_WINLOGIN";

        public const string SqlNewInstanceName = @"SQL_NEW_INSTANCENAME";

        public const string SqlNewSaPassword = @"SQL_NEW_SAPASS";

        /// <summary>
        /// Unlike its neighbours, this key has no SQL_ prefix, so a lookup must use REPEAT_PASS as
        /// written.
        /// </summary>
        public const string SqlNewRepeatPassword = @"REPEAT_PASS";

        public const string SqlServerExist = @"SQL_SERVER_EXIST";

        public const string SqlInstanceName = @"SQL_INSTANCENAME";

        public const string SqlSaPassword = @"SQL_SAPASS";

        public const string CertificateHash = @"CERTIFICATE_HASH";

        public const string EstiPassword = @"ESTI_PASSWORD";

        public const string EstiPasswordChoice = @"ESTI_PASSWORD_CHOICE";

        public const string AppServerServiceName = @"APP_SERVER_SERVICE_NAME";
        
        public const string DataServerServiceName = @"DATA_SERVER_SERVICE_NAME";

        public const string DomainName = @"DOMAIN_NAME";

        public const string LicenseType = @"LICENSE_TYPE";

        public const string SessionDelay = @"SESSION_DELAY";

        public const string SessionTimeout = @"SESSION_TIMEOUT";

        /// <summary>
        /// The key is CLIENT_LANGUAGE, not the member name, and the key string is what the
        /// installer sees.
        /// </summary>
        public const string Language = @"CLIENT_LANGUAGE";

        public const string HeartbeatNotificationDelay = @"HEARTBEAT_NOTIFICATION_DELAY";

        public const string Vendor = @"VENDOR";

        /// <summary>
        /// Member names start with IsValid but the keys start with VALIDATE_, and IsValidLogFolder
        /// maps to the plural VALIDATE_LOG_FOLDERS, so lookups by literal string must use the key
        /// values.
        /// </summary>
        public const string IsValidFolders = "VALIDATE_FOLDERS";

        public const string IsValidLogFolder = "VALIDATE_LOG_FOLDERS";

        public const string IsValidConnection = "VALIDATE_CONNECTION";

        public const string IsValidSqlChoice = "VALIDATE_SQL_CHOICE";

        public const string IsValidSqlNew = "VALIDATE_SQL_NEW";

        public const string IsValidSqlExisting = "VALIDATE_SQL_EXISTING";

        public const string IsValidUserPassword = "VALIDATE_USER_PASSWORD";

        public const string IsValidCertificateHash = "VALIDATE_CERT_HASH";

        public const string UninstalledOldWix = "UNINSTALLED_OLD_WIX";



        public const string LocalInstalled = "CHECK_LOCAL_INSTALLED";

        public const string ClientInstalled = "CHECK_CLIENT_INSTALLED";

        public const string AppServerInstalled = "CHECK_APP_SERVER_INSTALLED";

        public const string DataServerInstalled = "CHECK_DATA_SERVER_INSTALLED";
    }

}
