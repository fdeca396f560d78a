/*
 * Windows Installer custom actions, each public int method taking an MSI handle, wrapping it in an
 * MsiSession and returning 0 on success or 1 on failure after logging through Logger. The actions
 * fill MSI properties (server names from the local computer name, the service account from WMI),
 * check prerequisites by scanning the dotnet shared runtime folders and the registry, and refuse
 * to continue when the other product variant is already reported as installed. Bootstrapper
 * removal goes through UninstallExeBootstrappers, which collects matching Uninstall registry
 * entries, runs their uninstall commands and reports the result in UNINSTALLED_OLD_WIX. The
 * methods share no fields; they communicate only through MSI properties and CustomActionData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Cyvavo.InstallerCustomAction.Classes;
using Cyvavo.InstallerCustomAction.Enums;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.Helpers;
using Microsoft.Win32;

namespace Cyvavo.InstallerCustomAction.CustomActions
{
    /// <summary>
    /// Common actions for network and local installation
    /// </summary>
    public class CommonActions
    {
        /// <summary>
        /// Gets app server address (fills APP_SERVER_NAME property)
        /// </summary>
        public static int GetClientAppServerAddress(string aMsiHandle)
        {
            // The session is created outside the try, so the catch can log through it; an
            // exception thrown by the constructor itself leaves the action unhandled.
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                // The value is Environment.MachineName, the local computer's name, not a DNS name
                // or an IP address.
                session.SetProperty("APP_SERVER_NAME", Environment.MachineName);
                // Every public action in this class returns 0 here and 1 from its catch block.
                return 0;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace and the exception type are
                // dropped.
                Logger.Log(session, $"Nastala chyba při nastavení adresy serveru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Client network bootstrapper uninstall
        /// </summary>
        public static int UninstallClientExeBootstrappers(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // The upgrade code is compared case-insensitively with the first BundleUpgradeCode
                // entry of each Uninstall subkey.
                string[] upgradeCodes = { "{3A44F316-42B3-4328-891F-BBF3AFFF6EB8}" };

                // Uninstall bootstrapper
                UninstallExeBootstrappers(session, upgradeCodes, true);

                // UninstallExeBootstrappers catches and logs its own exceptions and returns its
                // own code, which is not checked here, so this action returns 0 even when that
                // helper logged an error.
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při odinstalování EXE bootstrapu síťového klienta ze starého instalátoru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Check if all prequisites are installed
        /// </summary>
        public static int CheckPrequisitesClient(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Check if ASP.NET and .NET Desktop is installed
                var isInstalled = IsAspDotNetInstalled(session) && IsDesktopDotNetInstalled(session);

                // The && short-circuits, so the desktop runtime is not checked when ASP.NET Core
                // is missing. The helpers log and return false on their own exceptions, so a
                // failed check ends here rather than in the catch.
                if (!isInstalled)
                {
                    // Log
                    Logger.Log(session, "Nepodařilo se nainstalovat potřebné programy", LogType.CustomActionError);
                }

                // Return
                return !isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole prequisites: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Gets app server service user
        /// </summary>
        public static int GetAppServerServiceUser(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                // GetServiceUser throws ArgumentException when the property is empty or no service
                // has that name; the catch then returns 1 and SERVICE_USER keeps its previous
                // value.
                string serviceUser = GetServiceUser(session.GetProperty("APP_SERVER_SERVICE_NAME"));

                // The data server action writes the same SERVICE_USER property, so whichever of
                // the two runs last determines its value.
                session.SetProperty("SERVICE_USER", serviceUser);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při hledání uživatele služby: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Gets app and data server address (fills APP_SERVER_NAME and DATA_SERVER_NAME property)
        /// </summary>
        public static int GetAppAndDataServerAddress(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                // Both server names get the same local computer name.
                session.SetProperty("APP_SERVER_NAME", Environment.MachineName);
                session.SetProperty("DATA_SERVER_NAME", Environment.MachineName);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při nastavení adres serverů: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// App server network bootstrapper uninstall
        /// </summary>
        public static int UninstallAppServerExeBootstrappers(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Same flow as the client action, with the upgrade code for this bootstrapper and
                // the quiet uninstall command.
                string[] upgradeCodes = { "{EFDD1828-60E7-4309-A32A-7F70C00A1684}" };

                // Uninstall bootstrapper
                UninstallExeBootstrappers(session, upgradeCodes, true);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při odinstalování EXE bootstrapu síťového aplikačního serveru ze starého instalátoru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Check if all prequisites are installed
        /// </summary>
        public static int CheckPrequisitesAppServer(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Check if ASP.NET and Sentinel is installed
                var isInstalled = IsAspDotNetInstalled(session) && IsSentinelInstalled(session);

                if (!isInstalled)
                {
                    // Log
                    Logger.Log(session, "Nepodařilo se nainstalovat potřebné programy", LogType.CustomActionError);
                }

                // Return
                return !isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole prequisites: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Gets data server service user
        /// </summary>
        public static int GetDataServerServiceUser(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                // Same lookup as GetAppServerServiceUser, but the service name comes from
                // DATA_SERVER_SERVICE_NAME.
                string serviceUser = GetServiceUser(session.GetProperty("DATA_SERVER_SERVICE_NAME"));

                session.SetProperty("SERVICE_USER", serviceUser);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při hledání uživatele služby: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Gets data server address (fills DATA_SERVER_NAME property)
        /// </summary>
        public static int GetDataServerAddress(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                session.SetProperty("DATA_SERVER_NAME", Environment.MachineName);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při nastavení adresy datového serveru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Data server network bootstrapper uninstall
        /// </summary>
        public static int UninstallDataServerExeBootstrappers(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string[] upgradeCodes = { "{F195F50F-0F25-40A9-9884-3E8AAA5C167A}" };

                // Uninstall bootstrapper
                UninstallExeBootstrappers(session, upgradeCodes, true);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při odinstalování EXE bootstrapu síťového datového serveru ze starého instalátoru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Check if all prequisites are installed
        /// </summary>
        public static int CheckPrequisitesDataServer(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // CustomActionData must hold at least two ';'-separated parts: the SQL instance
                // name, then a flag that turns the SQL check on or off. With fewer parts, parts[1]
                // throws IndexOutOfRangeException, which the catch turns into 1.
                string[] parts = session.CustomActionData.Split(';');

                var sqlInstance = Util.ConvertValue<string>(parts[0]);
                var checkSql = Util.ConvertValue<bool>(parts[1]);

                // Check if ASP.NET and SQL Server is installed
                var isInstalled = IsAspDotNetInstalled(session) && (!checkSql || ExistsSqlServer(sqlInstance));

                // When the flag converts to false, ExistsSqlServer is never called, so the
                // instance text is not checked at all.
                if (!isInstalled)
                {
                    // Log
                    Logger.Log(session, "Nepodařilo se nainstalovat potřebné programy", LogType.CustomActionError);
                }

                // Return
                return !isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole prequisites: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Local bootstrapper uninstall
        /// </summary>
        public static int UninstallLocalExeBootstrappers(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // isQuiet is false, so the plain UninstallString is run, and after each run
                // UNINSTALLED_OLD_WIX is set again from whether the entry's registry key still
                // exists.
                string[] upgradeCodes = { "{68066C78-3E61-4AF5-9689-B6ED9B7F965F}" };

                // Uninstall bootstrapper
                UninstallExeBootstrappers(session, upgradeCodes, false);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při odinstalování EXE bootstrapu lokální distribuce ze starého instalátoru: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Check if all prequisites are installed
        /// </summary>
        public static int CheckPrequisitesLocal(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Unlike the data server check, the whole CustomActionData string is the instance
                // name; it is not split on ';'.
                var sqlInstance = Util.ConvertValue<string>(session.CustomActionData);


                // Check if ASP.NET, .NET Desktop, Sentinel and SQL Server is installed
                var isInstalled = IsAspDotNetInstalled(session) &&
                                  IsDesktopDotNetInstalled(session) &&
                                  IsSentinelInstalled(session) &&
                                  ExistsSqlServer(sqlInstance);

                // The four checks run in the order written and stop at the first one that returns
                // false. A null instance name makes ExistsSqlServer throw, which the catch turns
                // into 1.
                if (!isInstalled)
                {
                    // Log
                    Logger.Log(session, "Nepodařilo se nainstalovat potřebné programy", LogType.CustomActionError);
                }

                // Return
                return !isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole prequisites: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Checks if there's no local version of the program installed
        /// </summary>
        public static int CheckInstalledLocal(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                // Only the exact string "1" counts as installed; an empty, missing or any other
                // value lets the installation continue.
                var isInstalled = session.GetProperty("CHECK_LOCAL_INSTALLED") == "1";

                // A blocked installation is logged as ValidationResult rather than
                // CustomActionError, but it still returns 1.
                if (isInstalled)
                {
                    // Log
                    Logger.Log(session, $"Nelze nainstalovat síťový produkt, jelikož je nainstalován lokální produkt.{Chars.Enter}Instalace bude ukončena.", LogType.ValidationResult);
                }

                // Return
                return isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole existence síťového/lokálního produktu: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Checks if there's no network version of the program installed
        /// </summary>
        public static int CheckInstalledNetwork(string aMsiHandle)
        {
            // Initialize
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string clientInstalled = session.GetProperty("CHECK_CLIENT_INSTALLED");
                string appServerInstalled = session.GetProperty("CHECK_APP_SERVER_INSTALLED");
                string dataServerInstalled = session.GetProperty("CHECK_DATA_SERVER_INSTALLED");
                // Any one of the three network parts reported as "1" is enough to block the local
                // install.
                var isInstalled
                    = clientInstalled == "1" ||
                      appServerInstalled == "1" ||
                      dataServerInstalled == "1";

                if (isInstalled)
                {
                    // Log
                    Logger.Log(session, $"Nelze nainstalovat lokální produkt, jelikož je nainstalován síťový produkt.{Chars.Enter}Instalace bude ukončena.", LogType.ValidationResult);
                }

                // Return
                return isInstalled ? 1 : 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nastala chyba při kontrole existence síťového/lokálního produktu: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Returns true when at least one Microsoft.WindowsDesktop.App runtime folder has a version
        /// name of at least 8.0.21.
        /// </summary>
        private static bool IsDesktopDotNetInstalled(MsiSession session)
        {
            try
            {
                // If the process is 32-bit on 64-bit Windows, this folder resolves to Program
                // Files (x86), so only the runtimes under that folder are seen.
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string desktopRuntimeDir = programFiles + @"\dotnet\shared\Microsoft.WindowsDesktop.App";
                // The comparison uses System.Version, whose parts compare as numbers: "8.0.3" is
                // below 8.0.21 because build 3 < 21, while "9.0.0" and "8.0.21" both pass.
                string minDesktopVersionString = "8.0.21";

                if (!Directory.Exists(desktopRuntimeDir))
                {
                    // A missing runtime folder returns false without writing a log entry.
                    return false;
                }

                Version minDesktopVersion = new Version(minDesktopVersionString);

                // Folder names that are not plain versions, such as "8.0.0-rc.1", fail TryParse
                // and are ignored. For example, folders "6.0.36" and "8.0.21" give true, and
                // "6.0.36" alone gives false.
                bool desktopOk = Directory
                    .GetDirectories(desktopRuntimeDir)
                    .Select(Path.GetFileName)
                    .Where(name => Version.TryParse(name, out _))
                    .Select(name => new Version(name))
                    .Any(ver => ver >= minDesktopVersion);

                return desktopOk;
            }
            catch (Exception ex)
            {
                // Failures such as denied access to the folder are logged and treated as if the
                // runtime were missing.
                Logger.Log(session, $"Nepodařilo se najít prequisite pro .NET Desktop: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return false;
            }
        }

        /// <summary>
        /// Same scan as IsDesktopDotNetInstalled, applied to the Microsoft.AspNetCore.App folder
        /// with the same 8.0.21 minimum.
        /// </summary>
        private static bool IsAspDotNetInstalled(MsiSession session)
        {
            try
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                string aspNetRuntimeDir = programFiles + @"\dotnet\shared\Microsoft.AspNetCore.App";
                string minAspVersionString = "8.0.21";

                if (!Directory.Exists(aspNetRuntimeDir))
                {
                    return false;
                }

                Version minAspVersion = new Version(minAspVersionString);

                bool aspOk = Directory
                    .GetDirectories(aspNetRuntimeDir)
                    .Select(Path.GetFileName)
                    .Where(name => Version.TryParse(name, out _))
                    .Select(name => new Version(name))
                    .Any(ver => ver >= minAspVersion);

                return aspOk;
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nepodařilo se najít prequisite pro ASP.NET Core: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return false;
            }
        }

        /// <summary>
        /// Only checks that the hasplms service key exists; it does not check whether the service
        /// is running or which version it is.
        /// </summary>
        private static bool IsSentinelInstalled(MsiSession session)
        {
            try
            {
                string registryPath =
                    @"SYSTEM\CurrentControlSet\Services\hasplms";

                // OpenSubKey opens the key read-only and returns null when the key does not exist,
                // so a missing key gives false rather than an exception.
                using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    return registry != null;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(session, $"Nepodařilo se najít prequisite pro Sentinel: {Chars.Enter}{ex.Message}{Chars.Enter}", LogType.CustomActionError);
                return false;
            }
        }

        /// <summary>
        /// Public but not a custom action: it does no logging, and any exception, including the
        /// NullReferenceException from a null name, reaches the caller.
        /// </summary>
        public static bool ExistsSqlServer(string instanceName)
        {
            var parts = instanceName.Split('\\');
            // Only the text after the last backslash is used: "PC\SQLEXPRESS" becomes
            // "SQLEXPRESS", while a name without a backslash, such as "PC", is looked up whole.
            var instanceNameParsed = parts[parts.Length - 1];

            // Under this key SQL Server stores one value per installed instance, named after the
            // instance, so finding the instance means matching a value name rather than a subkey.
            string registryPath =
                @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

            bool exists = false;

            using (RegistryKey instanceKey = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                if (instanceKey != null)
                {
                    // The match ignores case, so "sqlexpress" finds "SQLEXPRESS". If the key is
                    // missing, the result stays false.
                    exists = instanceKey
                        .GetValueNames()
                        .Any(name => string.Equals(name, instanceNameParsed, StringComparison.OrdinalIgnoreCase));
                }
            }

            return exists;
        }


        /// <summary>
        /// Scans the native Uninstall key and then the WOW6432Node one, collects entries whose
        /// BundleUpgradeCode matches, and runs their uninstall commands one after another, waiting
        /// for each to finish.
        /// </summary>
        private static int UninstallExeBootstrappers(MsiSession session, string[] upgradeCodes, bool isQuiet)
        {
            try
            {
                // Load UninstallString from Registry
                string[] registryPaths =
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };
                // The map is keyed by upgrade code, so each code is uninstalled at most once, and
                // the entry found first, under the native Uninstall path, wins over a duplicate in
                // WOW6432Node. The keys are compared case-sensitively, so copies of the same code
                // that differ only in case are both kept.
                Dictionary<string, UninstallOldExeWrapper> dictionary = new Dictionary<string, UninstallOldExeWrapper>();
                foreach (string registryPath in registryPaths)
                {
                    using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(registryPath))
                    {
                        if (registry == null)
                        {
                            // A missing registry view is skipped, so having neither path yields an
                            // empty map and nothing is run.
                            continue;
                        }

                        foreach (string subKeyName in registry.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = registry.OpenSubKey(subKeyName))
                            {
                                if (subKey == null)
                                {
                                    continue;
                                }

                                // BundleUpgradeCode is read as a multi-string value; a value of
                                // any other type becomes null through the as cast and the entry is
                                // skipped. Only the first string is used.
                                string[] bundleUpgradeCode = subKey.GetValue("BundleUpgradeCode") as string[];
                                if (bundleUpgradeCode == null || bundleUpgradeCode.Length == 0)
                                {
                                    continue;
                                }

                                string upgradeCode = bundleUpgradeCode[0];
                                // The isQuiet flag chooses the command: QuietUninstallString for
                                // the network variants, UninstallString for the local one.
                                string uninstallCommand = isQuiet
                                    ? subKey.GetValue("QuietUninstallString") as string
                                    : subKey.GetValue("UninstallString") as string;
                                // Entries with no command or code, and codes already collected,
                                // are skipped before the filter against the requested codes.
                                if (string.IsNullOrWhiteSpace(uninstallCommand) || string.IsNullOrWhiteSpace(upgradeCode)
                                                                                 || dictionary.ContainsKey(upgradeCode))
                                {
                                    continue;
                                }

                                if (!upgradeCodes.Any(code => string.Equals(code, upgradeCode,
                                                                  StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue;
                                }

                                // The full subkey path is stored so that, in non-quiet mode, the
                                // code can check afterwards whether the uninstaller removed its
                                // own entry.
                                string uninstallRegistryKey = registryPath + "\\" + subKeyName;
                                dictionary.Add(upgradeCode, new UninstallOldExeWrapper
                                {
                                    UpgradeCode = upgradeCode,
                                    UninstallCommand = uninstallCommand,
                                    UninstallRegistryKey = uninstallRegistryKey,
                                });
                            }
                        }
                    }
                }

                // Execute UninstallString
                session.SetProperty("UNINSTALLED_OLD_WIX", Util.BoolToString(true));
                // UNINSTALLED_OLD_WIX is already set to true before this loop, even when nothing
                // matched. In non-quiet mode each run overwrites it, so the entry processed last
                // decides the final value.
                foreach (KeyValuePair<string, UninstallOldExeWrapper> keyValuePair in dictionary)
                {
                    // Quoted and unquoted commands are split into the executable path and its
                    // arguments, because with UseShellExecute off FileName must be the executable
                    // alone.
                    string uninstallString = keyValuePair.Value.UninstallCommand?.Trim();
                    if (string.IsNullOrEmpty(uninstallString))
                    {
                        continue;
                    }

                    string fileName;
                    string arguments = "";

                    // Quoted paths
                    if (uninstallString.StartsWith("\""))
                    {
                        // Example: "\"C:\App\setup.exe\" /uninstall /quiet" gives the file name
                        // C:\App\setup.exe and the arguments "/uninstall /quiet".
                        int closingQuote = uninstallString.IndexOf('"', 1);
                        if (closingQuote > 0)
                        {
                            fileName = uninstallString.Substring(1, closingQuote - 1);
                            arguments = uninstallString.Substring(closingQuote + 1).Trim();
                        }
                        else
                        {
                            // With no closing quote, the whole string, including the leading
                            // quote, becomes the file name and there are no arguments.
                            fileName = uninstallString;
                        }
                    }
                    else
                    {
                        // Unquoted paths
                        string[] parts = uninstallString.Split(new[] { ' ' }, 2);
                        // The split happens at the first space only: "C:\App\setup.exe /x /q"
                        // gives "C:\App\setup.exe" and "/x /q".
                        fileName = parts[0];
                        if (parts.Length > 1)
                        {
                            arguments = parts[1];
                        }
                    }

                    ProcessStartInfo processStartInfo = new ProcessStartInfo();
                    processStartInfo.FileName = fileName;
                    processStartInfo.Arguments = arguments;
                    // The command starts directly without the shell, with no console window, so
                    // only an executable path works as FileName.
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.CreateNoWindow = true;
                    using (Process process = Process.Start(processStartInfo))
                    {
                        // WaitForExit has no timeout, so the action blocks until the uninstaller
                        // exits. Its exit code is not read, and a null process is passed over.
                        process?.WaitForExit();
                    }
                    if (!isQuiet)
                    {
                        // If the entry's key is gone after the interactive run, OpenSubKey returns
                        // null and the property becomes true; if it remains, the property becomes
                        // false.
                        using (RegistryKey registry = Registry.LocalMachine.OpenSubKey(keyValuePair.Value.UninstallRegistryKey))
                        {
                            session.SetProperty("UNINSTALLED_OLD_WIX", Util.BoolToString(registry == null));
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                // An exception stops the remaining uninstalls, because the loop is inside the same
                // try.
                Logger.Log(session,
                           $"Nastala chyba při odinstalování EXE bootstrapu ze starého instalátoru: {Chars.Enter}{ex.Message}{Chars.Enter}",
                           LogType.CustomActionError);
                return 1;
            }
        }

        /// <summary>
        /// Returns the logon account (StartName) of the Windows service with the given name, using
        /// WMI, and throws ArgumentException instead of returning an empty value.
        /// </summary>
        private static string GetServiceUser(string serviceName)
        {
            // Check parameter
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException();
            }

            // Backslashes and single quotes are escaped for the WQL string literal, so a name such
            // as "My'Svc" becomes "My\'Svc" inside the quotes.
            string escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");

            // Find service user
            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Service WHERE Name = '{escapedServiceName}'"))
            {
                using (var services = searcher.Get())
                {
                    // A name that matches no service throws, and the calling action turns that
                    // into return code 1.
                    if (services.Count == 0)
                    {
                        throw new ArgumentException();
                    }

                    foreach (var service in services)
                    {
                        return service["StartName"].ToString();
                    }
                }
            }

            // Reached only if the collection reports items but enumerates none.
            throw new ArgumentException();
        }
    }
}
