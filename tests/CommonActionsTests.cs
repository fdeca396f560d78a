/*
 * Tests the shared custom actions. The address actions copy the machine name into server
 * properties, and the service-user actions read a service's ObjectName from the Services registry
 * key. The prerequisite checks look for runtime folders under Program Files\dotnet\shared, the
 * hasplms service key and a named SQL Server instance, and the installed-product checks read
 * CHECK_*_INSTALLED properties. The uninstall actions find older bundles by BundleUpgradeCode
 * under the Uninstall keys and run their uninstall command. The Runtimes and TestKey objects
 * create the folders and registry keys each test needs inside its using blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Cyvavo.InstallerCustomAction.CustomActions;
using Microsoft.Win32;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    public class CommonActionsTests
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        /// <summary>
        /// Value names under this key are SQL instance names, as in CYVAVOTEST mapped to
        /// MSSQL15.CYVAVOTEST; the data-server checks match the requested instance against them.
        /// </summary>
        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
        /// <summary>
        /// Message the prerequisite checks log when a required runtime, service or instance is
        /// absent.
        /// </summary>
        private const string MissingPrograms = "[CUSTOM ACTION ERROR]: Nepodařilo se nainstalovat potřebné programy";

        [Fact]
        public void GetClientAppServerAddressTakesTheMachineName()
        {
            Installer installer = new Installer();

            Assert.Equal(0, installer.Run(CommonActions.GetClientAppServerAddress));
            Assert.Equal(Environment.MachineName, installer["APP_SERVER_NAME"]);
        }

        [Fact]
        public void GetAppAndDataServerAddressTakesTheMachineName()
        {
            Installer installer = new Installer();

            Assert.Equal(0, installer.Run(CommonActions.GetAppAndDataServerAddress));
            Assert.Equal(Environment.MachineName, installer["APP_SERVER_NAME"]);
            Assert.Equal(Environment.MachineName, installer["DATA_SERVER_NAME"]);
        }

        [Fact]
        public void GetDataServerAddressTakesTheMachineName()
        {
            Installer installer = new Installer();

            Assert.Equal(0, installer.Run(CommonActions.GetDataServerAddress));
            Assert.Equal(Environment.MachineName, installer["DATA_SERVER_NAME"]);
        }

        [Fact]
        public void GetAppServerServiceUserReadsTheServiceAccount()
        {
            // The service name holds spaces and an apostrophe to show that it is used verbatim as
            // a subkey name.
            using (TestKey service = new TestKey(ServicesKey + "CyvaVo App's Server"))
            {
                service.Key.SetValue("ObjectName", @"CORP\svc-app");
                Installer installer = new Installer("APP_SERVER_SERVICE_NAME=CyvaVo App's Server");

                Assert.Equal(0, installer.Run(CommonActions.GetAppServerServiceUser));
                Assert.Equal(@"CORP\svc-app", installer["SERVICE_USER"]);
            }
        }

        [Fact]
        public void GetDataServerServiceUserReadsTheServiceAccount()
        {
            using (TestKey service = new TestKey(ServicesKey + "CyvaVoDataServer"))
            {
                service.Key.SetValue("ObjectName", "LocalSystem");
                Installer installer = new Installer("DATA_SERVER_SERVICE_NAME=CyvaVoDataServer");

                Assert.Equal(0, installer.Run(CommonActions.GetDataServerServiceUser));
                Assert.Equal("LocalSystem", installer["SERVICE_USER"]);
            }
        }

        /// <summary>
        /// Both an empty name and an unknown service must return 1, log the search error and leave
        /// SERVICE_USER as an empty string.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("NoSuchService")]
        public void ServiceUserFailsForAnEmptyOrUnknownService(string serviceName)
        {
            Installer installer = new Installer("DATA_SERVER_SERVICE_NAME=" + serviceName);

            Assert.Equal(1, installer.Run(CommonActions.GetDataServerServiceUser));
            Assert.Contains(installer.Messages("INFO"), m => m.StartsWith("[CUSTOM ACTION ERROR]: Nastala chyba při hledání uživatele služby"));
            Assert.Equal("", installer["SERVICE_USER"]);
        }

        /// <summary>
        /// Both ASP.NET Core and Windows Desktop runtimes must be present at 8.0.21 or later.
        /// Desktop 9.0.0 satisfies this, while the second set, with only 8.0.20 and the prerelease
        /// 9.0.0-rc.1 for Desktop, is expected to fail.
        /// </summary>
        [Fact]
        public void CheckPrequisitesClientNeedsBothRuntimesOfAtLeast8021()
        {
            using (new Runtimes("Microsoft.AspNetCore.App/8.0.21", "Microsoft.WindowsDesktop.App/9.0.0"))
            {
                Assert.Equal(0, new Installer().Run(CommonActions.CheckPrequisitesClient));
            }

            using (new Runtimes("Microsoft.AspNetCore.App/8.0.21", "Microsoft.WindowsDesktop.App/8.0.20", "Microsoft.WindowsDesktop.App/9.0.0-rc.1"))
            {
                Installer installer = new Installer();

                Assert.Equal(1, installer.Run(CommonActions.CheckPrequisitesClient));
                Assert.Contains(MissingPrograms, installer.Messages("INFO"));
            }
        }

        /// <summary>
        /// Only ASP.NET Core is set up here. The hasplms service key merely existing, with no
        /// values, is enough to turn the result from 1 to 0.
        /// </summary>
        [Fact]
        public void CheckPrequisitesAppServerNeedsTheSentinelServiceKey()
        {
            using (new Runtimes("Microsoft.AspNetCore.App/8.0.21"))
            {
                Installer installer = new Installer();
                Assert.Equal(1, installer.Run(CommonActions.CheckPrequisitesAppServer));
                Assert.Contains(MissingPrograms, installer.Messages("INFO"));

                using (new TestKey(ServicesKey + "hasplms"))
                {
                    Assert.Equal(0, new Installer().Run(CommonActions.CheckPrequisitesAppServer));
                }
            }
        }

        /// <summary>
        /// CustomActionData is SERVER\INSTANCE;flag. With flag 1 the instance part is matched
        /// against the value names regardless of case (cyvavotest matches CYVAVOTEST). With 0 the
        /// lookup is skipped, and with no flag an unknown instance still fails.
        /// </summary>
        [Fact]
        public void CheckPrequisitesDataServerLooksForTheInstanceOnlyWhenAsked()
        {
            using (new Runtimes("Microsoft.AspNetCore.App/8.0.22"))
            using (TestKey instances = new TestKey(InstanceNamesKey))
            {
                instances.Key.SetValue("CYVAVOTEST", "MSSQL15.CYVAVOTEST");

                Assert.Equal(0, new Installer(@"CustomActionData=SERVER\cyvavotest;1").Run(CommonActions.CheckPrequisitesDataServer));
                Assert.Equal(1, new Installer(@"CustomActionData=SERVER\OTHER;1").Run(CommonActions.CheckPrequisitesDataServer));
                Assert.Equal(0, new Installer(@"CustomActionData=SERVER\OTHER;0").Run(CommonActions.CheckPrequisitesDataServer));
                Assert.Equal(1, new Installer(@"CustomActionData=SERVER\OTHER").Run(CommonActions.CheckPrequisitesDataServer));
            }
        }

        /// <summary>
        /// Needs both runtimes, the hasplms key and the instance. Here CustomActionData is only the
        /// bare instance name, with no server prefix or flag.
        /// </summary>
        [Fact]
        public void CheckPrequisitesLocalNeedsEverything()
        {
            using (new Runtimes("Microsoft.AspNetCore.App/8.0.21", "Microsoft.WindowsDesktop.App/8.0.21"))
            using (new TestKey(ServicesKey + "hasplms"))
            using (TestKey instances = new TestKey(InstanceNamesKey))
            {
                instances.Key.SetValue("CYVAVOTEST", "MSSQL15.CYVAVOTEST");

                Assert.Equal(0, new Installer("CustomActionData=CYVAVOTEST").Run(CommonActions.CheckPrequisitesLocal));
                Assert.Equal(1, new Installer("CustomActionData=OTHER").Run(CommonActions.CheckPrequisitesLocal));
            }
        }

        /// <summary>
        /// With no properties the check passes. CHECK_LOCAL_INSTALLED=1 makes it return 1 and log
        /// an ERROR beginning with the message that blocks the network product.
        /// </summary>
        [Fact]
        public void CheckInstalledLocalBlocksTheNetworkProduct()
        {
            Assert.Equal(0, new Installer().Run(CommonActions.CheckInstalledLocal));

            Installer installer = new Installer("CHECK_LOCAL_INSTALLED=1");
            Assert.Equal(1, installer.Run(CommonActions.CheckInstalledLocal));
            Assert.Contains(installer.Messages("ERROR"), m => m.StartsWith("Nelze nainstalovat síťový produkt"));
        }

        /// <summary>
        /// A flag of "0" counts as not installed. Any one network component flag of "1", here the
        /// data server, blocks the local product.
        /// </summary>
        [Fact]
        public void CheckInstalledNetworkBlocksTheLocalProduct()
        {
            Assert.Equal(0, new Installer("CHECK_CLIENT_INSTALLED=0").Run(CommonActions.CheckInstalledNetwork));

            Installer installer = new Installer("CHECK_DATA_SERVER_INSTALLED=1");
            Assert.Equal(1, installer.Run(CommonActions.CheckInstalledNetwork));
            Assert.Contains(installer.Messages("ERROR"), m => m.StartsWith("Nelze nainstalovat lokální produkt"));
        }

        /// <summary>
        /// Pairs each network uninstall action with the bundle upgrade code it must match in
        /// BundleUpgradeCode.
        /// </summary>
        public static IEnumerable<object[]> NetworkBootstrappers => new[]
        {
            new object[] { (Func<string, int>)CommonActions.UninstallClientExeBootstrappers, "{3a44f316-42b3-4328-891f-bbf3afff6eb8}" },
            new object[] { (Func<string, int>)CommonActions.UninstallAppServerExeBootstrappers, "{EFDD1828-60E7-4309-A32A-7F70C00A1684}" },
            new object[] { (Func<string, int>)CommonActions.UninstallDataServerExeBootstrappers, "{F195F50F-0F25-40A9-9884-3E8AAA5C167A}" }
        };

        /// <summary>
        /// Two bundles are registered, and only one carries the matching upgrade code. In the quiet
        /// command, sh -c binds the trailing /quiet to $0, so a marker reading "/quiet\n" shows
        /// that the quoted executable path was split off and the arguments were passed through.
        /// UNINSTALLED_OLD_WIX is then "1".
        /// </summary>
        [Theory]
        [MemberData(nameof(NetworkBootstrappers))]
        public void NetworkBootstrapperRunsItsQuietUninstall(Func<string, int> action, string upgradeCode)
        {
            using (TestFolder folder = new TestFolder())
            using (TestKey bundle = new TestKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{CYVAVO-OLD-BUNDLE}"))
            using (TestKey otherBundle = new TestKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{OTHER-BUNDLE}"))
            {
                string marker = Path.Combine(folder.Path, "uninstalled");
                bundle.Key.SetValue("BundleUpgradeCode", new[] { upgradeCode }, RegistryValueKind.MultiString);
                bundle.Key.SetValue("QuietUninstallString", $"\"/bin/sh\" -c \"echo $0 > {marker}\" /quiet");
                otherBundle.Key.SetValue("BundleUpgradeCode", new[] { "{00000000-0000-0000-0000-000000000000}" }, RegistryValueKind.MultiString);
                otherBundle.Key.SetValue("QuietUninstallString", $"/bin/sh -c \"echo other >> {marker}\"");
                Installer installer = new Installer();

                Assert.Equal(0, installer.Run(action));
                Assert.Equal("/quiet\n", File.ReadAllText(marker));
                Assert.Equal("1", installer["UNINSTALLED_OLD_WIX"]);
            }
        }

        /// <summary>
        /// The local bundle sits under WOW6432Node and has only an UninstallString, which the
        /// action runs. Because the key is still there afterwards, UNINSTALLED_OLD_WIX is "0" even
        /// though the action returns 0.
        /// </summary>
        [Fact]
        public void LocalBootstrapperUninstallIsCheckedByItsRegistryKey()
        {
            using (TestFolder folder = new TestFolder())
            using (TestKey bundle = new TestKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{CYVAVO-OLD-LOCAL}"))
            {
                string marker = Path.Combine(folder.Path, "uninstalled");
                bundle.Key.SetValue("BundleUpgradeCode", new[] { "{68066C78-3E61-4AF5-9689-B6ED9B7F965F}" }, RegistryValueKind.MultiString);
                bundle.Key.SetValue("UninstallString", $"/bin/sh -c \"echo cancelled > {marker}\"");
                Installer installer = new Installer();

                // The uninstaller ran but left its key behind, as when the user cancels it.
                Assert.Equal(0, installer.Run(CommonActions.UninstallLocalExeBootstrappers));
                Assert.Equal("cancelled\n", File.ReadAllText(marker));
                Assert.Equal("0", installer["UNINSTALLED_OLD_WIX"]);
            }
        }

        /// <summary>
        /// Runtime folders under the Program Files dotnet folder, where the prerequisite checks look
        /// </summary>
        private sealed class Runtimes : IDisposable
        {
            /// <summary>
            /// Framework folders go under shared\&lt;framework&gt;\&lt;version&gt;; for example,
            /// "Microsoft.AspNetCore.App/8.0.21" becomes shared\Microsoft.AspNetCore.App\8.0.21
            /// once the slash is replaced.
            /// </summary>
            private static readonly string shared = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\dotnet\shared\";
            private readonly string root = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\dotnet";
            /// <summary>
            /// Recorded before any folder is created, so Dispose removes the dotnet root only if
            /// this instance created it.
            /// </summary>
            private readonly bool rootExisted;

            public Runtimes(params string[] versions)
            {
                rootExisted = Directory.Exists(root);
                foreach (string version in versions)
                {
                    Directory.CreateDirectory(shared + version.Replace('/', '\\'));
                }
            }

            public void Dispose()
            {
                if (!rootExisted)
                {
                    // Deletes the whole dotnet tree recursively, including every version folder
                    // made through it.
                    Directory.Delete(root, true);
                }
            }
        }
    }
}
