/*
 * Moves configuration between the installer session and the appsettings.json files of three
 * components: client, application server and data server. Each Get action reads a component's
 * current settings, from appsettings.json when present or otherwise from XML .config files. It
 * copies them into session properties and serializes them to a per-component installer JSON cache.
 * Each Set action receives values as semicolon-separated CustomActionData, replaces any value that
 * differs from the cache in a maintenance or repair run, and rewrites the component's
 * appsettings.json in place. The Local pair does the same for all three components under
 * subfolders of one APPDIR, forcing localhost and default ports.
 */
using Cyvavo.InstallerCustomAction.Classes;
using Cyvavo.InstallerCustomAction.Enums;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.Helpers;
using Cyvavo.InstallerCustomAction.PropertyFolder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Cyvavo.InstallerCustomAction.CustomActions
{
    /// <summary>
    /// Public entry points take an MSI handle string and wrap it in an MsiSession. They return 0 on
    /// success, or 1 after logging any exception raised inside their try block as
    /// LogType.CustomActionError. The private helpers below parse and write the files and throw on
    /// a missing file, node or attribute, so each failure surfaces as that return code 1.
    /// </summary>
    public class AppSettingActions
    {
        /// <summary>
        /// Reads the client configuration from APPDIR and lets session properties holding a
        /// non-default value override it. It then publishes the merged values back to the session
        /// and caches them for SetClientAppSettings.
        /// </summary>
        public static int GetClientAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string appdir = session.GetProperty("APPDIR");

                // APPDIR must be an existing folder; otherwise DirectoryNotFoundException is
                // thrown and caught below, so the action returns 1 before any property is changed.
                if (!Directory.Exists(appdir))
                {
                    throw new DirectoryNotFoundException("Instalační složka neexistuje!");
                }

                ClientAppSettingsWrapper settingWrapper = new ClientAppSettingsWrapper();
                // Fills the wrapper from appsettings.json or, failing that, from
                // CyvaVo.Client.exe.config; any missing node or unparsable content throws and ends
                // the action.
                extractClient(appdir, settingWrapper);
                // Each override below applies only when the session property differs from its own
                // default: an empty string for server name and vendor, DefaultValues constants for
                // port and heartbeat, and cs-CZ for language. Example: the file says port 6000 and
                // APP_SERVER_PORT still holds the default, so 6000 is kept; if the property was
                // set to 7000, 7000 wins.
                string appServerName = session.GetProperty("APP_SERVER_NAME");

                if (appServerName != "")
                {
                    settingWrapper.AppServerHost = appServerName;
                }

                string appServerPort = session.GetProperty("APP_SERVER_PORT");

                if (appServerPort != DefaultValues.AppServerPort)
                {
                    settingWrapper.AppServerPort = appServerPort;
                }

                var vendor = session.GetProperty("VENDOR");

                if (vendor != "")
                {
                    settingWrapper.Vendor = vendor;
                }

                var clientLanguage = session.GetProperty("CLIENT_LANGUAGE");

                // Because cs-CZ counts as the unchanged value, a session set to cs-CZ never
                // overrides a different language read from the file.
                if (clientLanguage != "cs-CZ")
                {
                    settingWrapper.Language = clientLanguage;
                }

                var heartbeatNotification = session.GetProperty("HEARTBEAT_NOTIFICATION_DELAY");

                if (heartbeatNotification != DefaultValues.HeartbeatNotificationDelay)
                {
                    settingWrapper.HeartbeatNotification = heartbeatNotification;
                }

                // All five properties are written back, so afterwards the session shows the merged
                // values, including those that came only from the file.
                session.SetProperty("APP_SERVER_NAME", settingWrapper.AppServerHost);
                session.SetProperty("APP_SERVER_PORT", settingWrapper.AppServerPort);
                session.SetProperty("VENDOR", settingWrapper.Vendor);
                session.SetProperty("CLIENT_LANGUAGE", settingWrapper.Language);
                session.SetProperty("HEARTBEAT_NOTIFICATION_DELAY", settingWrapper.HeartbeatNotification);

                // The cache holds the merged values; SetClientAppSettings compares its
                // CustomActionData against this cache in maintenance or repair runs, so this
                // action must run first for that comparison to have data.
                Serializer.Serialize(settingWrapper, CommonNames.InstallerClientJson);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při načtení konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Writes client settings into appsettings.json from CustomActionData, which must hold
        /// eight fields in fixed order: folder, server name, port, language, heartbeat delay,
        /// vendor, change list type and opened modes.
        /// </summary>
        public static int SetClientAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Fields are positional. Fewer than eight parts raise IndexOutOfRangeException,
                // which is caught and turns into return code 1. A semicolon inside a value would
                // split it and shift every later field.
                string[] args = session.CustomActionData.Split(';');
                string appdir = Util.ConvertValue<string>(args[0]);
                string appServerName = Util.ConvertValue<string>(args[1]);
                string appServerPort = Util.ConvertValue<string>(args[2]);
                string language = Util.ConvertValue<string>(args[3]);
                string heartbeatNotification = Util.ConvertValue<string>(args[4]);
                string vendor = Util.ConvertValue<string>(args[5]);
                string changeListType = Util.ConvertValue<string>(args[6]);
                string openedModes = Util.ConvertValue<string>(args[7]);

                // A non-blank change list type marks maintenance; repair is recognized only when
                // that is blank and opened modes is non-blank. Both lead into the same correction
                // branch.
                bool isMaintenanceMode = !string.IsNullOrWhiteSpace(changeListType);
                bool isRepairMode = !isMaintenanceMode && !string.IsNullOrWhiteSpace(openedModes);

                if (isMaintenanceMode || isRepairMode)
                {
                    // Reads the cache written by GetClientAppSettings, so that action must have
                    // run earlier in the same installation for this branch to have values to
                    // compare.
                    ClientAppSettingsWrapper appSettings = Serializer.Deserialize<ClientAppSettingsWrapper>(CommonNames.InstallerClientJson);

                    // Each value differing from the cached one is replaced by it and logged;
                    // matching values pass through. When neither mode flag is set, the
                    // CustomActionData values are written exactly as received.
                    appServerName = correctPropertyValue(session, appServerName, appSettings.AppServerHost, "APP_SERVER_NAME");
                    appServerPort = correctPropertyValue(session, appServerPort, appSettings.AppServerPort, "APP_SERVER_PORT");
                    language = correctPropertyValue(session, language, appSettings.Language, "CLIENT_LANGUAGE");
                    heartbeatNotification = correctPropertyValue(session, heartbeatNotification, appSettings.HeartbeatNotification, "HEARTBEAT_NOTIFICATION_DELAY");
                    vendor = correctPropertyValue(session, vendor, appSettings.Vendor, "VENDOR");
                }

                // The file is expected directly in the passed folder; setClientJsonData only
                // updates an existing file and throws FileNotFoundException otherwise.
                string jsonPath = Path.Combine(appdir, "appsettings.json");

                setClientJsonData(jsonPath, appServerName, appServerPort, language, heartbeatNotification, vendor);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při zapisování konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Reads the application server configuration from APPDIR and copies every value into
        /// session properties, with no override from the session, then caches it for
        /// SetAppServerAppSettings.
        /// </summary>
        public static int GetAppServerAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string appdir = session.GetProperty("APPDIR");

                if (!Directory.Exists(appdir))
                {
                    throw new DirectoryNotFoundException("Instalační složka neexistuje!");
                }

                AppServerAppSettingsWrapper settingWrapper = new AppServerAppSettingsWrapper();
                // With isInNetwork true, the XML fallback path looks up the certificate thumbprint
                // with netsh for the configured port; the JSON path reads it from the file
                // instead.
                extractAppServer(appdir, settingWrapper, isInNetwork: true);

                session.SetProperty("APP_SERVER_NAME", settingWrapper.AppServerHost);
                session.SetProperty("APP_SERVER_PORT", settingWrapper.AppServerPort);
                session.SetProperty("DATA_SERVER_NAME", settingWrapper.DataServerHost);
                session.SetProperty("DATA_SERVER_PORT", settingWrapper.DataServerPort);
                session.SetProperty("CERTIFICATE_HASH", settingWrapper.CertificateHash);
                session.SetProperty("SESSION_DELAY", settingWrapper.SessionDelay);
                session.SetProperty("SESSION_TIMEOUT", settingWrapper.SessionTimeout);
                session.SetProperty("DOMAIN_NAME", settingWrapper.Ldap);
                session.SetProperty("LICENSE_TYPE", settingWrapper.LicenseType);
                session.SetProperty("SHARED_FOLDER", settingWrapper.SharedPath);
                session.SetProperty("STORAGE_FOLDER", settingWrapper.StoragePath);

                // An empty network log path is replaced by DefaultValues.NetworkLogStorage before
                // publishing, and the flag records that the file had none. The cache also receives
                // the default, so later comparisons see the default rather than an empty string.
                bool isEmpty = string.IsNullOrWhiteSpace(settingWrapper.NetworkLogPath);
                if (isEmpty)
                {
                    settingWrapper.NetworkLogPath = DefaultValues.NetworkLogStorage;
                }
                session.SetProperty("IS_NETWORK_LOG_STORAGE_EMPTY", Util.BoolToString(isEmpty));
                session.SetProperty("NETWORK_LOG_STORAGE", settingWrapper.NetworkLogPath);

                Serializer.Serialize(settingWrapper, CommonNames.InstallerAppServerJson);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při načtení konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Writes application server settings into appsettings.json from fifteen positional fields.
        /// They are: folder, app server name and port, data server name and port, certificate hash,
        /// session delay and timeout, domain name, license type, then shared, storage and network
        /// log folders, change list type and opened modes.
        /// </summary>
        public static int SetAppServerAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Same positional rules as the client action: a short field list throws and the
                // action returns 1.
                string[] args = session.CustomActionData.Split(';');
                string appdir = Util.ConvertValue<string>(args[0]);
                string appServerName = Util.ConvertValue<string>(args[1]);
                string appServerPort = Util.ConvertValue<string>(args[2]);
                string dataServerName = Util.ConvertValue<string>(args[3]);
                string dataServerPort = Util.ConvertValue<string>(args[4]);
                string certificateHash = Util.ConvertValue<string>(args[5]);
                string sessionDelay = Util.ConvertValue<string>(args[6]);
                string sessionTimeout = Util.ConvertValue<string>(args[7]);
                string ldap = Util.ConvertValue<string>(args[8]);
                string licenseType = Util.ConvertValue<string>(args[9]);
                string sharedFolder = Util.ConvertValue<string>(args[10]);
                string storageFolder = Util.ConvertValue<string>(args[11]);
                string networkLogFolder = Util.ConvertValue<string>(args[12]);
                string changeListType = Util.ConvertValue<string>(args[13]);
                string openedModes = Util.ConvertValue<string>(args[14]);

                bool isMaintenanceMode = !string.IsNullOrWhiteSpace(changeListType);
                bool isRepairMode = !isMaintenanceMode && !string.IsNullOrWhiteSpace(openedModes);

                // In maintenance or repair, all twelve configuration values are checked against
                // the cache from GetAppServerAppSettings; every mismatch takes the cached value.
                if (isMaintenanceMode || isRepairMode)
                {
                    AppServerAppSettingsWrapper appSettings = Serializer.Deserialize<AppServerAppSettingsWrapper>(CommonNames.InstallerAppServerJson);

                    appServerName = correctPropertyValue(session, appServerName, appSettings.AppServerHost, "APP_SERVER_NAME");
                    appServerPort = correctPropertyValue(session, appServerPort, appSettings.AppServerPort, "APP_SERVER_PORT");
                    dataServerName = correctPropertyValue(session, dataServerName, appSettings.DataServerHost, "DATA_SERVER_NAME");
                    dataServerPort = correctPropertyValue(session, dataServerPort, appSettings.DataServerPort, "DATA_SERVER_PORT");
                    certificateHash = correctPropertyValue(session, certificateHash, appSettings.CertificateHash, "CERTIFICATE_HASH");
                    sessionDelay = correctPropertyValue(session, sessionDelay, appSettings.SessionDelay, "SESSION_DELAY");
                    sessionTimeout = correctPropertyValue(session, sessionTimeout, appSettings.SessionTimeout, "SESSION_TIMEOUT");
                    ldap = correctPropertyValue(session, ldap, appSettings.Ldap, "DOMAIN_NAME");
                    licenseType = correctPropertyValue(session, licenseType, appSettings.LicenseType, "LICENSE_TYPE");
                    sharedFolder = correctPropertyValue(session, sharedFolder, appSettings.SharedPath, "SHARED_FOLDER");
                    storageFolder = correctPropertyValue(session, storageFolder, appSettings.StoragePath, "STORAGE_FOLDER");
                    // When the file had no network log path, the cached value is the default
                    // substituted during the Get action. An empty value arriving here therefore
                    // differs and is replaced by that default.
                    networkLogFolder = correctPropertyValue(session, networkLogFolder, appSettings.NetworkLogPath, "NETWORK_LOG_STORAGE");
                }

                string jsonPath = Path.Combine(appdir, "appsettings.json");

                // dataServerName and dataServerPort become the data server address inside the app
                // server's file; the certificate hash is written as received, with no lookup.
                setAppServerJsonData(jsonPath, appServerName, appServerPort,
                    certificateHash, dataServerName, dataServerPort, sessionDelay,
                    sessionTimeout, ldap, licenseType, sharedFolder, storageFolder,
                    networkLogFolder);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při zapisování konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Reads the data server configuration into session properties and caches it for
        /// SetDataServerAppSettings. This includes the SQL details parsed from the cyvavo_master
        /// connection string.
        /// </summary>
        public static int GetDataServerAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string appdir = session.GetProperty("APPDIR");

                if (!Directory.Exists(appdir))
                {
                    throw new DirectoryNotFoundException("Instalační složka neexistuje!");
                }

                DataServerAppSettingsWrapper settingWrapper = new DataServerAppSettingsWrapper();
                // On the XML fallback path, extractDataServer finishes by overwriting ServerPort
                // with DefaultValues.DataServerPort, so DATA_SERVER_PORT receives the default
                // there.
                extractDataServer(appdir, settingWrapper, isInNetwork: true);

                session.SetProperty("SQL_CON_SERVERNAME", settingWrapper.ConnectionInfo.DataSource);
                // Session properties hold strings only, so the Windows authorization flag is
                // converted with Util.BoolToString.
                session.SetProperty("SQL_CON_WINLOGIN", Util.BoolToString(settingWrapper.ConnectionInfo.WindowsAuthorization));
                session.SetProperty("SQL_CON_USERNAME", settingWrapper.ConnectionInfo.UserID);
                session.SetProperty("SQL_CON_USERPASS", settingWrapper.ConnectionInfo.Password);
                session.SetProperty("DATA_SERVER_NAME", settingWrapper.ServerHost);
                session.SetProperty("DATA_SERVER_PORT", settingWrapper.ServerPort);
                session.SetProperty("CERTIFICATE_HASH", settingWrapper.CertificateHash);
                session.SetProperty("SHARED_FOLDER", settingWrapper.SharedPath);
                session.SetProperty("ALLOWED_ADDRESS", settingWrapper.AllowedIps);

                // Same empty-path substitution and flag as in GetAppServerAppSettings, so the data
                // server cache also holds the default path.
                bool isEmpty = string.IsNullOrWhiteSpace(settingWrapper.NetworkLogPath);
                if (isEmpty)
                {
                    settingWrapper.NetworkLogPath = DefaultValues.NetworkLogStorage;
                }
                session.SetProperty("IS_NETWORK_LOG_STORAGE_EMPTY", Util.BoolToString(isEmpty));
                session.SetProperty("NETWORK_LOG_STORAGE", settingWrapper.NetworkLogPath);

                Serializer.Serialize(settingWrapper, CommonNames.InstallerDataServerJson);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při načtení konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Writes data server settings from fifteen positional fields. Fields 0 to 6 are endpoint,
        /// storage and allowed-address values, 7 to 11 describe the SQL connection, 12 is a flag
        /// and 13 to 14 decide maintenance or repair.
        /// </summary>
        public static int SetDataServerAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string[] args = session.CustomActionData.Split(';');
                string appdir = Util.ConvertValue<string>(args[0]);
                string dataServerName = Util.ConvertValue<string>(args[1]);
                string dataServerPort = Util.ConvertValue<string>(args[2]);
                string certificateHash = Util.ConvertValue<string>(args[3]);
                string sharedFolder = Util.ConvertValue<string>(args[4]);
                string networkLogFolder = Util.ConvertValue<string>(args[5]);
                string allowedIps = Util.ConvertValue<string>(args[6]);

                bool integratedSecurity = Util.ConvertValue<bool>(args[7]);
                // Field 8 is turned into an instance data source by Util.GetNewInstanceDataSource;
                // it is used only when integrated security is chosen, field 9 otherwise.
                string instanceDataSource = Util
                    .GetNewInstanceDataSource(Util.ConvertValue<string>(args[8]));
                string sqlServerName = Util.ConvertValue<string>(args[9]);
                string sqlUsername = Util.ConvertValue<string>(args[10]);
                string sqlPassword = Util.ConvertValue<string>(args[11]);

                bool saveSqlData = Util.ConvertValue<bool>(args[12]);

                string changeListType = Util.ConvertValue<string>(args[13]);
                string openedModes = Util.ConvertValue<string>(args[14]);

                bool isMaintenanceMode = !string.IsNullOrWhiteSpace(changeListType);
                bool isRepairMode = !isMaintenanceMode && !string.IsNullOrWhiteSpace(openedModes);

                if (isMaintenanceMode || isRepairMode)
                {
                    // Only the six endpoint, storage and address values are corrected from the
                    // cache; SQL server, user name and password always come from CustomActionData.
                    DataServerAppSettingsWrapper appSettings = Serializer.Deserialize<DataServerAppSettingsWrapper>(CommonNames.InstallerDataServerJson);

                    dataServerName = correctPropertyValue(session, dataServerName, appSettings.ServerHost, "DATA_SERVER_NAME");
                    dataServerPort = correctPropertyValue(session, dataServerPort, appSettings.ServerPort, "DATA_SERVER_PORT");
                    certificateHash = correctPropertyValue(session, certificateHash, appSettings.CertificateHash, "CERTIFICATE_HASH");
                    sharedFolder = correctPropertyValue(session, sharedFolder, appSettings.SharedPath, "SHARED_FOLDER");
                    networkLogFolder = correctPropertyValue(session, networkLogFolder, appSettings.NetworkLogPath, "NETWORK_LOG_STORAGE");
                    allowedIps = correctPropertyValue(session, allowedIps, appSettings.AllowedIps, "ALLOWED_ADDRESS");
                }

                string jsonPath = Path.Combine(appdir, "appsettings.json");
                // The choice depends only on the flag: true takes the derived instance source,
                // false takes field 9 even when that is empty.
                string sqlServer = integratedSecurity ? instanceDataSource : sqlServerName;
                // Integrated security is written only when it was chosen; otherwise the SQL user
                // name and password go into the connection strings.
                setDataServerJsonData(jsonPath, dataServerName, dataServerPort,
                    certificateHash, sharedFolder, networkLogFolder, allowedIps,
                    sqlServer, integratedSecurity, sqlUsername,
                    sqlPassword);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při zapisování konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Reads a single-machine install where the three components live in the Client, App Server
        /// and Data Server subfolders of APPDIR. It publishes a subset to the session with
        /// localhost and default ports forced, and caches all three components for
        /// SetLocalAppSettings.
        /// </summary>
        public static int GetLocalAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string appdir = session.GetProperty("APPDIR");

                //Client settings

                string clientPath = Path.Combine(appdir, "Client");

                // Folders are checked in the order client, app server, data server. The first
                // missing one throws, and no property is set, because every SetProperty call comes
                // after all three extractions.
                if (!Directory.Exists(clientPath))
                {
                    throw new DirectoryNotFoundException("Instalační složka klienta neexistuje!");
                }

                ClientAppSettingsWrapper clientSettingWrapper = new ClientAppSettingsWrapper();
                extractClient(clientPath, clientSettingWrapper);

                //App Server settings

                string appserverPath = Path.Combine(appdir, "App Server");

                if (!Directory.Exists(appserverPath))
                {
                    throw new DirectoryNotFoundException("Instalační složka aplikačního serveru neexistuje!");
                }

                AppServerAppSettingsWrapper appServerSettingWrapper = new AppServerAppSettingsWrapper();
                // isInNetwork false skips the netsh certificate lookup on the XML fallback path;
                // SetLocalAppSettings obtains a thumbprint from CertificateManager instead.
                extractAppServer(appserverPath, appServerSettingWrapper, isInNetwork: false);

                //Data Server settings

                string dataserverPath = Path.Combine(appdir, "Data Server");

                if (!Directory.Exists(dataserverPath))
                {
                    throw new DirectoryNotFoundException("Instalační složka datového serveru neexistuje!");
                }

                DataServerAppSettingsWrapper dataServerSettingWrapper = new DataServerAppSettingsWrapper();
                extractDataServer(dataserverPath, dataServerSettingWrapper, isInNetwork: false);

                //Set properties

                session.SetProperty("LOCAL_SERVER_NAME", "localhost");
                // Ports are reset to defaults whatever the files contain. No server host property
                // is published here, only LOCAL_SERVER_NAME.
                session.SetProperty("APP_SERVER_PORT", DefaultValues.AppServerPort);
                session.SetProperty("DATA_SERVER_PORT", DefaultValues.DataServerPort);
                session.SetProperty("VENDOR", clientSettingWrapper.Vendor);
                session.SetProperty("CLIENT_LANGUAGE", clientSettingWrapper.Language);
                session.SetProperty("HEARTBEAT_NOTIFICATION_DELAY", clientSettingWrapper.HeartbeatNotification);

                // The wrapper itself is rewritten to localhost and default ports before caching,
                // so SetLocalAppSettings compares against these forced values rather than what the
                // file held.
                appServerSettingWrapper.AppServerHost = "localhost";
                appServerSettingWrapper.AppServerPort = DefaultValues.AppServerPort;
                appServerSettingWrapper.DataServerPort = DefaultValues.DataServerPort;
                session.SetProperty("SESSION_DELAY", appServerSettingWrapper.SessionDelay);
                session.SetProperty("SESSION_TIMEOUT", appServerSettingWrapper.SessionTimeout);
                session.SetProperty("DOMAIN_NAME", appServerSettingWrapper.Ldap);
                session.SetProperty("LICENSE_TYPE", appServerSettingWrapper.LicenseType);
                session.SetProperty("SHARED_FOLDER", appServerSettingWrapper.SharedPath);
                session.SetProperty("STORAGE_FOLDER", appServerSettingWrapper.StoragePath);
                // The empty-path default is applied as in GetAppServerAppSettings, but no
                // IS_NETWORK_LOG_STORAGE_EMPTY flag is set here.
                if (string.IsNullOrWhiteSpace(appServerSettingWrapper.NetworkLogPath))
                {
                    appServerSettingWrapper.NetworkLogPath = DefaultValues.NetworkLogStorage;
                }
                session.SetProperty("NETWORK_LOG_STORAGE", appServerSettingWrapper.NetworkLogPath);

                session.SetProperty("ALLOWED_ADDRESS", dataServerSettingWrapper.AllowedIps);
                // SQL_INSTANCENAME receives the data source parsed from the data server's
                // cyvavo_master connection string.
                session.SetProperty("SQL_INSTANCENAME", dataServerSettingWrapper.ConnectionInfo.DataSource);

                // Each component gets its own cache; the data server wrapper is cached exactly as
                // read, since nothing in it is forced.
                Serializer.Serialize(clientSettingWrapper, CommonNames.InstallerClientJson);
                Serializer.Serialize(appServerSettingWrapper, CommonNames.InstallerAppServerJson);
                Serializer.Serialize(dataServerSettingWrapper, CommonNames.InstallerDataServerJson);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při načtení konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Writes the three appsettings.json files of a single-machine install from eighteen
        /// positional fields. It obtains a certificate thumbprint for the app server name and
        /// points both servers at that host.
        /// </summary>
        public static int SetLocalAppSettings(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string[] args = session.CustomActionData.Split(';');
                string appdir = Util.ConvertValue<string>(args[0]);
                string appServerName = Util.ConvertValue<string>(args[1]);
                string appServerPort = Util.ConvertValue<string>(args[2]);
                string dataServerPort = Util.ConvertValue<string>(args[3]);
                string clientLanguage = Util.ConvertValue<string>(args[4]);
                string heartbeatNotification = Util.ConvertValue<string>(args[5]);
                string vendor = Util.ConvertValue<string>(args[6]);
                string sessionDelay = Util.ConvertValue<string>(args[7]);
                string sessionTimeout = Util.ConvertValue<string>(args[8]);
                string ldap = Util.ConvertValue<string>(args[9]);
                string licenseType = Util.ConvertValue<string>(args[10]);
                string sharedFolder = Util.ConvertValue<string>(args[11]);
                string storageFolder = Util.ConvertValue<string>(args[12]);
                string networkLogFolder = Util.ConvertValue<string>(args[13]);
                string allowedIps = Util.ConvertValue<string>(args[14]);

                // Field 15 is the SQL instance, converted by Util.GetNewInstanceDataSource; fields
                // 16 and 17 decide maintenance or repair.
                string instanceDataSource = Util
                    .GetNewInstanceDataSource(Util.ConvertValue<string>(args[15]));

                string changeListType = Util.ConvertValue<string>(args[16]);
                string openedModes = Util.ConvertValue<string>(args[17]);

                bool isMaintenanceMode = !string.IsNullOrWhiteSpace(changeListType);
                bool isRepairMode = !isMaintenanceMode && !string.IsNullOrWhiteSpace(openedModes);

                // Each value is checked against the cache of the component it belongs to.
                // Language, heartbeat and vendor go against the client cache, hosts, ports,
                // session and storage values against the app server cache, and allowed addresses
                // against the data server cache. The cached app server host is the forced
                // localhost, so any other name is replaced by localhost and logged.
                if (isMaintenanceMode || isRepairMode)
                {
                    ClientAppSettingsWrapper appSettings = Serializer.Deserialize<ClientAppSettingsWrapper>(CommonNames.InstallerClientJson);

                    clientLanguage = correctPropertyValue(session, clientLanguage, appSettings.Language, "CLIENT_LANGUAGE");
                    heartbeatNotification = correctPropertyValue(session, heartbeatNotification, appSettings.HeartbeatNotification, "HEARTBEAT_NOTIFICATION_DELAY");
                    vendor = correctPropertyValue(session, vendor, appSettings.Vendor, "VENDOR");

                    AppServerAppSettingsWrapper appServerSettings = Serializer.Deserialize<AppServerAppSettingsWrapper>(CommonNames.InstallerAppServerJson);

                    appServerName = correctPropertyValue(session, appServerName, appServerSettings.AppServerHost, "APP_SERVER_NAME");
                    appServerPort = correctPropertyValue(session, appServerPort, appServerSettings.AppServerPort, "APP_SERVER_PORT");
                    dataServerPort = correctPropertyValue(session, dataServerPort, appServerSettings.DataServerPort, "DATA_SERVER_PORT");
                    sessionDelay = correctPropertyValue(session, sessionDelay, appServerSettings.SessionDelay, "SESSION_DELAY");
                    sessionTimeout = correctPropertyValue(session, sessionTimeout, appServerSettings.SessionTimeout, "SESSION_TIMEOUT");
                    ldap = correctPropertyValue(session, ldap, appServerSettings.Ldap, "DOMAIN_NAME");
                    licenseType = correctPropertyValue(session, licenseType, appServerSettings.LicenseType, "LICENSE_TYPE");
                    sharedFolder = correctPropertyValue(session, sharedFolder, appServerSettings.SharedPath, "SHARED_FOLDER");
                    storageFolder = correctPropertyValue(session, storageFolder, appServerSettings.StoragePath, "STORAGE_FOLDER");
                    networkLogFolder = correctPropertyValue(session, networkLogFolder, appServerSettings.NetworkLogPath, "NETWORK_LOG_STORAGE");

                    DataServerAppSettingsWrapper dataServerSettings = Serializer.Deserialize<DataServerAppSettingsWrapper>(CommonNames.InstallerDataServerJson);

                    allowedIps = correctPropertyValue(session, allowedIps, dataServerSettings.AllowedIps, "ALLOWED_ADDRESS");
                }

                //App settings

                string clientJsonPath = Path.Combine(appdir, "Client", "appsettings.json");

                // All three target files are checked before CertificateManager is called, so a
                // missing file fails the action before a certificate thumbprint is requested.
                if (!File.Exists(clientJsonPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor klienta se nepodařilo nelézt!");
                }

                string appserverJsonPath = Path.Combine(appdir, "App Server", "appsettings.json");

                if (!File.Exists(appserverJsonPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor aplikačního serveru se nepodařilo nelézt!");
                }

                string dataserverJsonPath = Path.Combine(appdir, "Data Server", "appsettings.json");

                if (!File.Exists(dataserverJsonPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor datového serveru se nepodařilo nelézt!");
                }

                // The thumbprint returned for the app server name is written into both server
                // files, so both endpoints carry the same value.
                string certificateHash = CertificateManager
                    .CreateAndGetCertificateThumbprint(appServerName);

                setClientJsonData(clientJsonPath,
                    appServerName, appServerPort,
                    clientLanguage,
                    heartbeatNotification,
                    vendor);

                // appServerName is passed as the data server host too, because in this layout both
                // servers sit under the same APPDIR.
                setAppServerJsonData(appserverJsonPath,
                    appServerName, appServerPort,
                    certificateHash, appServerName, dataServerPort,
                    sessionDelay, sessionTimeout, ldap, licenseType,
                    sharedFolder, storageFolder, networkLogFolder);

                // The data server endpoint also uses appServerName, always gets integrated
                // security with empty credentials, and takes the derived instance source as its
                // SQL server.
                setDataServerJsonData(dataserverJsonPath,
                    appServerName, dataServerPort,
                    certificateHash, sharedFolder, networkLogFolder, allowedIps,
                    instanceDataSource, true, string.Empty,
                    string.Empty);
            }
            catch (Exception ex)
            {
                Logger.Log(session,
                    $"Nastala chyba při zapisování konfigurace:{Chars.Enter}{ex}{Chars.Enter}",
                    LogType.CustomActionError);

                return 1;
            }

            return 0;
        }

        //Client helpers

        private static void extractClient(string appdir, ClientAppSettingsWrapper settingWrapper)
        {
            // appdir is the component folder: GetClientAppSettings passes APPDIR itself, while
            // GetLocalAppSettings passes its Client subfolder.
            string appSettingsJsonPath = Path.Combine(appdir, "appsettings.json");

            // The JSON file takes priority. The legacy CyvaVo.Client.exe.config is read only when
            // appsettings.json is absent, and it must then exist.
            if (File.Exists(appSettingsJsonPath))
            {
                extractClientAppSettingsJson(appSettingsJsonPath, settingWrapper);
            }
            else
            {
                string appConfigPath = Path.Combine(appdir, "CyvaVo.Client.exe.config");

                if (!File.Exists(appConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                extractClientConfigApp(appConfigPath, settingWrapper);
            }
        }

        /// <summary>
        /// Reads client values from fixed paths under AspeCyvavo. A missing section makes the
        /// JObject indexer return null and the next index throws NullReferenceException, failing
        /// the calling action.
        /// </summary>
        private static void extractClientAppSettingsJson(string jsonPath,
            ClientAppSettingsWrapper wrapper)
        {
            string textData = File.ReadAllText(jsonPath);
            JObject jsonData = JObject.Parse(textData);

            wrapper.Language
                = jsonData["AspeCyvavo"]["Language"].ToString();
            wrapper.HeartbeatNotification
                = jsonData["AspeCyvavo"]["Heartbeat"]["NotificationDelay"].ToString();
            wrapper.Vendor
                = jsonData["AspeCyvavo"]["Vendor"].ToString();

            string configUrl
                = jsonData["AspeCyvavo"]["AppServerConnection"]["Address"].ToString();
            Match match = Regex.Match(configUrl ?? string.Empty, @"https?://([^:/]+):?(\d+)?");

            if (match.Success)
            {
                wrapper.AppServerHost = match.Groups[1].Value;
                wrapper.AppServerPort = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
            }
        }

        /// <summary>
        /// Reads the XML client config. The discovery endpoint URL supplies host and port, and
        /// three custom_configuration elements supply language, heartbeat delay and vendor from
        /// their attributes. Any missing element or attribute throws NullReferenceException.
        /// </summary>
        private static void extractClientConfigApp(string configFilePath,
            ClientAppSettingsWrapper wrapper)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFilePath);

            var url = doc
                .SelectSingleNode(@"/configuration/appSettings/add[@key='discoveryEndpointAddress']").Attributes["value"]
                .Value;
            // Unlike the http-only pattern used for JSON, parseUrl accepts any scheme or none, and
            // throws ArgumentException when nothing matches.
            var hostAndPort = parseUrl(url);
            wrapper.AppServerHost = hostAndPort.Item1;
            wrapper.AppServerPort = hostAndPort.Item2;

            var language = doc.SelectSingleNode(@"/configuration/custom_configuration/language");
            var heartbeat = doc.SelectSingleNode(@"/configuration/custom_configuration/client_alive");
            var vendor = doc.SelectSingleNode(@"/configuration/custom_configuration/vendor");

            wrapper.Language = language.Attributes["id"].Value;
            wrapper.HeartbeatNotification = heartbeat.Attributes["notification_delay"].Value;
            wrapper.Vendor = vendor.Attributes["name"].Value;
        }

        /// <summary>
        /// Updates only the four client keys of an existing appsettings.json and rewrites the whole
        /// file indented, keeping all other keys. Leaf keys are added if absent, but every parent
        /// section must exist or indexing throws.
        /// </summary>
        private static void setClientJsonData(string jsonPath, string appServerHost, string appServerPort,
            string clientLanguage, string heartbeatNotification, string vendor)
        {
            if (!File.Exists(jsonPath))
            {
                throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
            }

            string textData = File.ReadAllText(jsonPath);

            JObject jsonData = JObject.Parse(textData);

            // Host and port are joined as given; when extraction found no port, the empty string
            // is written as is after the colon.
            jsonData["AspeCyvavo"]["AppServerConnection"]["Address"] = $"https://{appServerHost}:{appServerPort}";
            jsonData["AspeCyvavo"]["Language"] = clientLanguage;
            jsonData["AspeCyvavo"]["Heartbeat"]["NotificationDelay"] = heartbeatNotification;
            jsonData["AspeCyvavo"]["Vendor"] = vendor;

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                MaxDepth = 10
            };

            // The file is overwritten in a single call only after every edit has succeeded, so an
            // exception during the edits leaves it unchanged.
            string updatedJson = JsonConvert.SerializeObject(jsonData, settings);
            File.WriteAllText(jsonPath, updatedJson);
        }

        //AppServer helpers

        private static void extractAppServer(string appdir,
            AppServerAppSettingsWrapper settingWrapper,
            bool isInNetwork)
        {
            // On the XML path, order matters: AppDiscovery.config sets AppServerPort before the
            // certificate lookup reads it, and the service config adds storage, session, domain
            // and license values. The JSON path ignores isInNetwork because the thumbprint is in
            // the file.
            string appSettingsJsonPath = Path.Combine(appdir, "appsettings.json");

            if (File.Exists(appSettingsJsonPath))
            {
                extractAppServerAppSettingsJson(appSettingsJsonPath, settingWrapper);
            }
            else
            {
                //AppDiscovery.config
                string appDiscoveryConfigPath = Path.Combine(appdir, "AppDiscovery.config");

                if (!File.Exists(appDiscoveryConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                // Besides app server host and port, this call sets the data server host to the
                // same host with the default data server port.
                extractAppServerConfigDiscovery(appDiscoveryConfigPath, settingWrapper);

                //AppConfig

                string appConfigPath = Path.Combine(appdir, "CyvaVo.AppServer.WindowsService.exe.config");

                if (!File.Exists(appConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                extractAppServerConfigApp(appConfigPath, settingWrapper);

                if (isInNetwork)
                {
                    //Certificate
                    extractAppServerCertificateHash(settingWrapper);
                }
            }
        }

        /// <summary>
        /// Reads the app server JSON: EndPoint.Url gives app server host and port, and
        /// DataServerConnection.Address gives data server host and port. The remaining keys are
        /// copied as strings, and a missing section throws NullReferenceException.
        /// </summary>
        private static void extractAppServerAppSettingsJson(string jsonPath,
            AppServerAppSettingsWrapper wrapper)
        {
            string textData = File.ReadAllText(jsonPath);
            JObject jsonData = JObject.Parse(textData);

            string configUrl
                = jsonData["EndPoint"]["Url"].ToString();
            wrapper.CertificateHash
                = jsonData["EndPoint"]["CertificateThumbprint"].ToString();
            string dataServerUrl
                = jsonData["AspeCyvavo"]["DataServerConnection"]["Address"].ToString();

            wrapper.SessionDelay
                = jsonData["AspeCyvavo"]["SessionCleanup"]["CheckInterval"].ToString();
            wrapper.SessionTimeout
                = jsonData["AspeCyvavo"]["SessionCleanup"]["SessionTimeout"].ToString();
            wrapper.Ldap
                = jsonData["AspeCyvavo"]["DefaultLDAP"].ToString();
            wrapper.LicenseType
                = jsonData["AspeCyvavo"]["LicenseInfo"]["Type"].ToString();
            wrapper.SharedPath
                = jsonData["AspeCyvavo"]["SharedStorage"]["Path"].ToString();
            wrapper.StoragePath
                = jsonData["AspeCyvavo"]["FileStorage"]["Path"].ToString();
            wrapper.NetworkLogPath
                = jsonData["AspeCyvavo"]["NetworkLogStorage"]["Path"].ToString();

            if (configUrl == null) 
            {
                configUrl = string.Empty;
            }

            Match match = Regex.Match(configUrl, @"https?://([^:/]+):?(\d+)?");

            if (match.Success)
            {
                wrapper.AppServerHost = match.Groups[1].Value;
                wrapper.AppServerPort = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
            }

            match = Regex.Match(dataServerUrl ?? string.Empty, @"https?://([^:/]+):?(\d+)?");
            if (match.Success)
            {
                wrapper.DataServerHost = match.Groups[1].Value;
                wrapper.DataServerPort = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
            }
        }

        /// <summary>
        /// Only the announcement endpoint is read from this file, so the data server is assumed to
        /// be on the same host with DefaultValues.DataServerPort.
        /// </summary>
        private static void extractAppServerConfigDiscovery(string configFilePath,
            AppServerAppSettingsWrapper wrapper)
        {
            XmlDocument discoveryConfig = new XmlDocument();
            discoveryConfig.Load(configFilePath);

            var url = discoveryConfig
                .SelectSingleNode(@"/appSettings/add[@key='announcementEndpointAddress']").Attributes["value"]
                .Value;
            var hostAndPort = parseUrl(url);
            wrapper.AppServerHost = hostAndPort.Item1;
            wrapper.AppServerPort = hostAndPort.Item2;

            wrapper.DataServerHost = hostAndPort.Item1;
            wrapper.DataServerPort = DefaultValues.DataServerPort;
        }

        /// <summary>
        /// Reads five custom_configuration elements; session timeout and check delay both come from
        /// the client_alive element. Any missing element or attribute throws.
        /// </summary>
        private static void extractAppServerConfigApp(string configFilePath,
            AppServerAppSettingsWrapper wrapper)
        {
            XmlDocument appConfig = new XmlDocument();
            appConfig.Load(configFilePath);

            var sharedStorage = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/shared_storage");
            var fileStorage = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/file_storage");
            var clientAlive = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/client_alive");
            var ldap = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/default_ldap");
            var license = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/license_info");

            wrapper.SharedPath = sharedStorage.Attributes["path"].Value;
            wrapper.StoragePath = fileStorage.Attributes["path"].Value;
            wrapper.SessionTimeout = clientAlive.Attributes["session_timeout"].Value;
            wrapper.SessionDelay = clientAlive.Attributes["check_delay"].Value;
            wrapper.Ldap = ldap.Attributes["ldap"].Value;
            wrapper.LicenseType = license.Attributes["type"].Value;
        }

        private static void extractAppServerCertificateHash(AppServerAppSettingsWrapper wrapper)
        {
            using (Process netshProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"http show sslcert ipport=0.0.0.0:{wrapper.AppServerPort}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            })
            {
                // Both streams are read to their end before WaitForExit, so ExitCode is examined
                // only after the whole output has been collected.
                netshProcess.Start();
                string output = netshProcess.StandardOutput.ReadToEnd();
                string stderr = netshProcess.StandardError.ReadToEnd();
                netshProcess.WaitForExit();

                if (netshProcess.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                {
                    throw new Exception($"Chyba při načítání SSL certifikátu pro port {wrapper.AppServerPort}.{Chars.Enter}{stderr}{Chars.Enter}");
                }

                // Match the certificate thumbprint from netsh output
                Match match = Regex.Match(output, @"Certificate Hash\s*:\s*([0-9a-fA-F]{40})");
                if (!match.Success)
                {
                    throw new ArgumentException("Certifikát nenalezen!");
                }

                wrapper.CertificateHash = match.Groups[1].Value;
            }
        }

        private static void setAppServerJsonData(string jsonPath, string appServerHost, string appServerPort,
            string certThumbprint, string dataServerHost, string dataServerPort, string sessionInterval,
            string sessionTimeout, string domainName, string licenseType, string sharedPath,
            string storagePath, string networkLogPath)
        {
            if (!File.Exists(jsonPath))
            {
                throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
            }

            string textData = File.ReadAllText(jsonPath);

            JObject jsonData = JObject.Parse(textData);

            jsonData["EndPoint"]["Url"] = $"https://{appServerHost}:{appServerPort}";
            jsonData["EndPoint"]["CertificateThumbprint"] = certThumbprint;
            jsonData["AspeCyvavo"]["DataServerConnection"]["Address"] = $"https://{dataServerHost}:{dataServerPort}";
            jsonData["AspeCyvavo"]["SessionCleanup"]["CheckInterval"] = sessionInterval;
            jsonData["AspeCyvavo"]["SessionCleanup"]["SessionTimeout"] = sessionTimeout;
            jsonData["AspeCyvavo"]["DefaultLDAP"] = domainName;
            jsonData["AspeCyvavo"]["LicenseInfo"]["Type"] = licenseType;
            jsonData["AspeCyvavo"]["SharedStorage"]["Path"] = sharedPath;
            jsonData["AspeCyvavo"]["FileStorage"]["Path"] = storagePath;
            jsonData["AspeCyvavo"]["NetworkLogStorage"]["Path"] = networkLogPath;

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                MaxDepth = 10
            };

            string updatedJson = JsonConvert.SerializeObject(jsonData, settings);
            File.WriteAllText(jsonPath, updatedJson);
        }

        //DataServer helpers

        private static void extractDataServer(string appdir,
            DataServerAppSettingsWrapper settingWrapper,
            bool isInNetwork)
        {
            // Settings come from the JSON file when present; otherwise three XML files are read in
            // order: AppConnections.config for SQL details, AppDiscovery.config for host and port,
            // then the service config for shared path and allowed addresses.
            string appSettingsJsonPath = Path.Combine(appdir, "appsettings.json");

            if (File.Exists(appSettingsJsonPath))
            {
                extractDataServerAppSettingsJson(appSettingsJsonPath, settingWrapper);
            }
            else
            {
                //AppConnections.config

                string appConnectionConfigPath = Path.Combine(appdir, "AppConnections.config");

                if (!File.Exists(appConnectionConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                extractDataServerConfigConnection(appConnectionConfigPath, settingWrapper);

                string appDiscoveryConfigPath = Path.Combine(appdir, "AppDiscovery.config");

                if (!File.Exists(appDiscoveryConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                extractDataServerConfigDiscovery(appDiscoveryConfigPath, settingWrapper);

                //AppConfig

                string appConfigPath = Path.Combine(appdir, "CyvaVo.DataServer.WindowsService.exe.config");

                if (!File.Exists(appConfigPath))
                {
                    throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
                }

                extractDataServerConfigApp(appConfigPath, settingWrapper);

                if (isInNetwork)
                {
                    //Certificate
                    extractDataServerCertificateHash(settingWrapper);
                }

                // The port read from AppDiscovery.config serves only the netsh lookup above; the
                // wrapper ends with the default data server port.
                settingWrapper.ServerPort = DefaultValues.DataServerPort;
            }
        }

        /// <summary>
        /// Reads the data server JSON. Host and port stay empty strings when EndPoint.Url does not
        /// start with http or https. Wrapper fields are assigned only at the end, so a throw while
        /// reading leaves the wrapper untouched.
        /// </summary>
        private static void extractDataServerAppSettingsJson(string jsonPath,
            DataServerAppSettingsWrapper wrapper)
        {
            string textData = File.ReadAllText(jsonPath);
            JObject jsonData = JObject.Parse(textData);

            string configUrl = jsonData["EndPoint"]["Url"].ToString();
            string thumbprint = jsonData["EndPoint"]["CertificateThumbprint"].ToString();
            string dataServerSharedPath = jsonData["AspeCyvavo"]["SharedStorage"]["Path"].ToString();
            string dataServerNetworkLogPath = jsonData["AspeCyvavo"]["NetworkLogStorage"]["Path"].ToString();
            string dataServerIpAddresses = jsonData["AspeCyvavo"]["AllowedAddresses"]["IpAddress"].ToString();

            // Only the cyvavo_master connection string is read. On write, cyvavo_cs gets a
            // string built from the same information.
            var con = Util.GetConnectionInfo(jsonData
                ["AspeCyvavo"]
                ["CoreDatabases"]
                ["cyvavo_master"]
                ["connectionString"].ToString());

            string host = string.Empty;
            string port = string.Empty;

            Match match = Regex.Match(configUrl ?? string.Empty, @"https?://([^:/]+):?(\d+)?");

            if (match.Success)
            {
                host = match.Groups[1].Value;
                port = match.Groups[2].Success ? match.Groups[2].Value : string.Empty;
            }

            wrapper.ConnectionInfo = con;
            wrapper.ServerHost = host;
            wrapper.ServerPort = port;
            wrapper.AllowedIps = dataServerIpAddresses;
            wrapper.SharedPath = dataServerSharedPath;
            wrapper.NetworkLogPath = dataServerNetworkLogPath;
            wrapper.CertificateHash = thumbprint;
        }

        private static void extractDataServerConfigConnection(string configFilePath,
            DataServerAppSettingsWrapper wrapper)
        {
            XmlDocument connections = new XmlDocument();
            connections.Load(configFilePath);

            // Expects an add element named cyvavo_master. If it is missing, SelectSingleNode
            // returns null and the Attributes access throws.
            var connection = connections
                .SelectSingleNode(@"/connectionStrings/add[@name=""cyvavo_master""]");

            // Util.GetConnectionInfo turns the connection string into ConnectionInfo, whose fields
            // GetDataServerAppSettings publishes as the SQL_CON properties.
            wrapper.ConnectionInfo = Util.GetConnectionInfo(connection.Attributes["connectionString"].Value);
        }

        /// <summary>
        /// Unlike the app server discovery reader, this one sets only the data server's own host
        /// and port.
        /// </summary>
        private static void extractDataServerConfigDiscovery(string configFilePath,
            DataServerAppSettingsWrapper wrapper)
        {
            XmlDocument discoveryConfig = new XmlDocument();
            discoveryConfig.Load(configFilePath);

            var url = discoveryConfig
                .SelectSingleNode(@"/appSettings/add[@key='announcementEndpointAddress']").Attributes["value"]
                .Value;
            var hostAndPort = parseUrl(url);
            wrapper.ServerHost = hostAndPort.Item1;
            wrapper.ServerPort = hostAndPort.Item2;
        }

        /// <summary>
        /// Only the first add element under allowed_addresses is read, since SelectSingleNode
        /// returns the first match; its ip_address attribute becomes AllowedIps.
        /// </summary>
        private static void extractDataServerConfigApp(string configFilePath,
            DataServerAppSettingsWrapper wrapper)
        {
            XmlDocument appConfig = new XmlDocument();
            appConfig.Load(configFilePath);

            var sharedStorage = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/shared_storage");
            var allowedAddresses = appConfig
                .SelectSingleNode(@"/configuration/custom_configuration/allowed_addresses/add");

            wrapper.SharedPath = sharedStorage.Attributes["path"].Value;
            wrapper.AllowedIps = allowedAddresses.Attributes["ip_address"].Value;
        }

        /// <summary>
        /// Same netsh lookup as for the app server, keyed by the data server port that
        /// AppDiscovery.config supplied just before.
        /// </summary>
        private static void extractDataServerCertificateHash(DataServerAppSettingsWrapper wrapper)
        {
            using (Process netshProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = $"http show sslcert ipport=0.0.0.0:{wrapper.ServerPort}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            })
            {
                netshProcess.Start();
                string output = netshProcess.StandardOutput.ReadToEnd();
                string stderr = netshProcess.StandardError.ReadToEnd();
                netshProcess.WaitForExit();

                if (netshProcess.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                {
                    throw new Exception($"Chyba při načítání SSL certifikátu pro port {wrapper.ServerPort}.{Chars.Enter}{stderr}{Chars.Enter}");
                }

                // Match the certificate thumbprint from netsh output
                Match match = Regex.Match(output, @"Certificate Hash\s*:\s*([0-9a-fA-F]{40})");
                if (!match.Success)
                {
                    throw new ArgumentException("Certifikát nenalezen!");
                }

                wrapper.CertificateHash = match.Groups[1].Value;
            }
        }

        /// <summary>
        /// Updates the five endpoint and storage keys of an existing data server appsettings.json,
        /// rebuilds both connection strings from the SQL values, and rewrites the file indented.
        /// </summary>
        private static void setDataServerJsonData(string jsonPath, string serverHost,
            string dataServerPort, string certThumbprint, string sharedPath, string networkLogPath,
            string allowedIps, string sqlServer, bool integratedSecurity, string sqlConUserName,
            string sqlConPassword)
        {
            if (!File.Exists(jsonPath))
            {
                throw new FileNotFoundException("Konfigurační soubor se nepodařilo nelézt!");
            }

            string textData = File.ReadAllText(jsonPath);

            JObject jsonData = JObject.Parse(textData);

            jsonData["EndPoint"]["Url"] = $"https://{serverHost}:{dataServerPort}";
            jsonData["EndPoint"]["CertificateThumbprint"] = certThumbprint;
            jsonData["AspeCyvavo"]["SharedStorage"]["Path"] = sharedPath;
            jsonData["AspeCyvavo"]["NetworkLogStorage"]["Path"] = networkLogPath;
            jsonData["AspeCyvavo"]["AllowedAddresses"]["IpAddress"] = allowedIps;

            SqlConnectionSimpleInfo info = new SqlConnectionSimpleInfo()
            {
                ServerName = sqlServer,
                IntegratedSecurity = integratedSecurity,
                UserID = sqlConUserName,
                Password = sqlConPassword
            };

            // The master and cyvavo_cs strings share the same server and credentials.
            var masterConnectionString = info.CreateSqlConnectionString("cyvavo_master");
            var databaseConnectionString = info.CreateSqlConnectionString("cyvavo_cs");
            jsonData["AspeCyvavo"]["CoreDatabases"]["cyvavo_master"]["connectionString"] = masterConnectionString;
            jsonData["AspeCyvavo"]["CoreDatabases"]["cyvavo_cs"]["connectionString"] = databaseConnectionString;

            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                Formatting = Newtonsoft.Json.Formatting.Indented,
                MaxDepth = 10
            };

            string updatedJson = JsonConvert.SerializeObject(jsonData, settings);
            File.WriteAllText(jsonPath, updatedJson);
        }

        private static (string, string) parseUrl(string configUrl)
        {
            // Regular expression to match the hostname/IP and optional port in the URL
            Regex hostPortRegex = new Regex(@"^(?:[a-zA-Z][a-zA-Z0-9+\-.]*://)?(\[[^\]]+\]|[^:/?#]+)(?::(\d+))?");

            // Match the URL with the regex
            Match match = hostPortRegex.Match(configUrl);

            // If the URL is valid, extract the hostname/IP and port
            if (match.Success)
            {
                return (match.Groups[1].Value, match.Groups[2].Value); // Matched hostname/IP and port
            }

            throw new ArgumentException("Unable to parse URL");
        }

        /// <summary>
        /// Resolves one property in maintenance or repair. Equal values, compared with
        /// EqualityComparer&lt;T&gt;.Default (ordinal and case-sensitive for strings), are returned
        /// unchanged. Otherwise the cached value wins and the mismatch is logged as
        /// IncorrectPropertyValue with the property name. Example: 7000 against a cached 6000 for
        /// APP_SERVER_PORT returns 6000.
        /// </summary>
        private static T correctPropertyValue<T>(MsiSession session, T aiValue, T jsonValue, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(aiValue, jsonValue))
            {
                return aiValue;
            }

            Logger.Log(session, $"Hodnota vlastnosti {propertyName} se nepřevedla z advanced installeru a byla opravena přes konfiguraci.", LogType.IncorrectPropertyValue);

            return jsonValue;
        }
    }
}
