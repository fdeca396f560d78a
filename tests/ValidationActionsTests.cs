/*
 * Tests for the per-dialog validation actions, each run in its own Installer session with the
 * given properties. Property validations return 0 whatever they find and store "1" or "0" in a
 * VALIDATE_ property, with the reasons logged as ERROR messages; ValidateClientAll instead returns
 * 1 on failure. Rejections are checked by substring, so one message can carry several reasons.
 */
using System;
using Cyvavo.InstallerCustomAction.CustomActions;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    public class ValidationActionsTests
    {
        /// <summary>
        /// An absolute drive path with a trailing backslash, which passes the folder check.
        /// </summary>
        private const string Folder = @"C:\Program Files\Cyvavo\";

        /// <summary>
        /// Runs a validation, which returns OK whatever it finds, and gives its session back
        /// </summary>
        private static Installer validate(Func<string, int> action, params string[] properties)
        {
            Installer installer = new Installer(properties);
            Assert.Equal(0, installer.Run(action));
            return installer;
        }

        /// <summary>
        /// Any ERROR message of the session may contain the text; it need not be the first one.
        /// </summary>
        private static void assertRejected(Installer installer, string property, string message)
        {
            Assert.Equal("0", installer[property]);
            Assert.Contains(installer.Messages("ERROR"), m => m.Contains(message));
        }

        [Fact]
        public void ValidateClientFoldersChecksFolderAndShortcut()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateClientFolders, "APPDIR=" + Folder, "CREATE_DESKTOP_SHORTCUT=1")["VALIDATE_FOLDERS"]);

            // A relative path and "yes" as a checkbox are both reported, so checking goes on after
            // the first failure.
            Installer installer = validate(ValidationActions.ValidateClientFolders, "APPDIR=Program Files", "CREATE_DESKTOP_SHORTCUT=yes");
            assertRejected(installer, "VALIDATE_FOLDERS", "Cesta instalačního adresáře je ve špatném tvaru.");
            Assert.Contains(installer.Messages("ERROR"), m => m.Contains("Checkbox vytvořit zástupce na ploše je ve špatném tvaru."));
        }

        [Fact]
        public void ValidateClientConnectionChecksServerAndPort()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateClientConnection, "APP_SERVER_NAME=app01", "APP_SERVER_PORT=8765")["VALIDATE_CONNECTION"]);

            // 70000 lies above the highest port, 65535.
            assertRejected(validate(ValidationActions.ValidateClientConnection, "APP_SERVER_NAME=app01", "APP_SERVER_PORT=70000"),
                "VALIDATE_CONNECTION", "Port aplikačního serveru musí být v rozmezí: 1 - 65535");
        }

        [Fact]
        public void ValidateClientAllFailsOnInvalidData()
        {
            // Data is folder;server;port;shortcut;flag; the second call leaves the shortcut empty
            // with the last field set to 1 and still passes.
            Assert.Equal(0, new Installer($"CustomActionData={Folder};app01;8765;1;").Run(ValidationActions.ValidateClientAll));
            // An update does not check the shortcut.
            Assert.Equal(0, new Installer($"CustomActionData={Folder};app01;8765;;1").Run(ValidationActions.ValidateClientAll));

            // An empty server address makes ValidateClientAll return 1 and log the reason.
            Installer installer = new Installer($"CustomActionData={Folder};;8765;1;");
            Assert.Equal(1, installer.Run(ValidationActions.ValidateClientAll));
            Assert.Contains(installer.Messages("ERROR"), m => m.Contains("Adresa aplikačního serveru musí být vyplněna."));
            // Data with only the folder and no further fields also returns 1.
            Assert.Equal(1, new Installer("CustomActionData=" + Folder).Run(ValidationActions.ValidateClientAll));
        }

        [Fact]
        public void ValidateAppServerFoldersChecksAllThreeFolders()
        {
            // The shared folder may be a UNC path and the storage folder a drive path.
            Assert.Equal("1", validate(ValidationActions.ValidateAppServerFolders, "APPDIR=" + Folder, @"SHARED_FOLDER=\\srv\shared", @"STORAGE_FOLDER=D:\storage")["VALIDATE_FOLDERS"]);

            // A bare relative name "storage" is rejected for the storage folder.
            assertRejected(validate(ValidationActions.ValidateAppServerFolders, "APPDIR=" + Folder, @"SHARED_FOLDER=\\srv\shared", "STORAGE_FOLDER=storage"),
                "VALIDATE_FOLDERS", "Cesta k datovému uložišti je ve špatném tvaru.");
        }

        [Fact]
        public void ValidateAppServerLogFolderChecksTheLogFolder()
        {
            // A trailing backslash is accepted.
            Assert.Equal("1", validate(ValidationActions.ValidateAppServerLogFolder, @"NETWORK_LOG_STORAGE=C:\ProgramData\logs\")["VALIDATE_LOG_FOLDERS"]);

            // A '?' in the path is rejected.
            assertRejected(validate(ValidationActions.ValidateAppServerLogFolder, @"NETWORK_LOG_STORAGE=C:\logs?"),
                "VALIDATE_LOG_FOLDERS", "Cesta logovacího adresáře je ve špatném tvaru.");
        }

        [Fact]
        public void ValidateAppServerConnectionRejectsTheSameAddressAndPortForBothServers()
        {
            // The same host name is allowed when the two ports differ.
            string[] valid = { "APP_SERVER_NAME=srv01", "APP_SERVER_PORT=8765", "DATA_SERVER_NAME=srv01", "DATA_SERVER_PORT=8766", @"SERVICE_USER=CORP\svc" };
            Assert.Equal("1", validate(ValidationActions.ValidateAppServerConnection, valid)["VALIDATE_CONNECTION"]);

            // Same name and same port for both servers is rejected, and so is a service account
            // with a ':' in the user part; both reasons are logged.
            Installer installer = validate(ValidationActions.ValidateAppServerConnection,
                "APP_SERVER_NAME=srv01", "APP_SERVER_PORT=8765", "DATA_SERVER_NAME=srv01", "DATA_SERVER_PORT=8765", @"SERVICE_USER=CORP\sv:c");
            assertRejected(installer, "VALIDATE_CONNECTION", "jejich porty nemohou být totožné.");
            Assert.Contains(installer.Messages("ERROR"), m => m.Contains("Účet služby je v nesprávném tvaru."));
        }

        [Fact]
        public void ValidateAppServerCertificateNeedsAHash()
        {
            // Any non-empty text is accepted as a hash here.
            Assert.Equal("1", validate(ValidationActions.ValidateAppServerCertificate, "CERTIFICATE_HASH=0123456789abcdef")["VALIDATE_CERT_HASH"]);
            // With the property not set at all, the hash counts as missing.
            assertRejected(validate(ValidationActions.ValidateAppServerCertificate), "VALIDATE_CERT_HASH", "Hash certifikátu musí být vyplněn.");
        }

        [Fact]
        public void ValidateDataServerFoldersChecksInstallAndSharedFolder()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerFolders, "APPDIR=" + Folder, @"SHARED_FOLDER=\\srv\shared")["VALIDATE_FOLDERS"]);
            // A UNC path naming only the server, with no share, is rejected.
            assertRejected(validate(ValidationActions.ValidateDataServerFolders, "APPDIR=" + Folder, @"SHARED_FOLDER=\\srv"),
                "VALIDATE_FOLDERS", "Cesta ke sdílenému uložišti je ve špatném tvaru.");
        }

        [Fact]
        public void ValidateDataServerLogFolderChecksTheLogFolder()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerLogFolder, @"NETWORK_LOG_STORAGE=\\srv\logs")["VALIDATE_LOG_FOLDERS"]);
            // A Unix-style path is rejected as a log folder.
            assertRejected(validate(ValidationActions.ValidateDataServerLogFolder, "NETWORK_LOG_STORAGE=/var/log"),
                "VALIDATE_LOG_FOLDERS", "Cesta logovacího adresáře je ve špatném tvaru.");
        }

        [Fact]
        public void ValidateDataServerConnectionNeedsAnAllowedIpAddress()
        {
            string[] valid = { "DATA_SERVER_NAME=data01", "DATA_SERVER_PORT=8766", "ALLOWED_ADDRESS=10.0.0.5", "SERVICE_USER=LocalSystem" };
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerConnection, valid)["VALIDATE_CONNECTION"]);

            // A host word instead of an IP address is rejected with this message.
            assertRejected(validate(ValidationActions.ValidateDataServerConnection, "DATA_SERVER_NAME=data01", "DATA_SERVER_PORT=8766", "ALLOWED_ADDRESS=anywhere", "SERVICE_USER=LocalSystem"),
                "VALIDATE_CONNECTION", "Povolená adresa musí být vyplněna.");
        }

        [Fact]
        public void ValidateDataServerSqlChoiceNeedsACheckboxValue()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerSqlChoice, "SQL_INSTALL=0")["VALIDATE_SQL_CHOICE"]);
            // With SQL_INSTALL not set, the choice is rejected.
            assertRejected(validate(ValidationActions.ValidateDataServerSqlChoice), "VALIDATE_SQL_CHOICE", "Volba instalace SQL Serveru je nevalidní.");
        }

        [Fact]
        public void ValidateDataServerSqlNewChecksInstancePasswordAndRepeat()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerSqlNew, "SQL_NEW_INSTANCENAME=CYVAVO", "SQL_NEW_SAPASS=Heslo123!", "REPEAT_PASS=Heslo123!")["VALIDATE_SQL_NEW"]);

            // Three rules are broken at once: a leading digit in the name, a five-character
            // password and a repeat that differs in case.
            Installer installer = validate(ValidationActions.ValidateDataServerSqlNew, "SQL_NEW_INSTANCENAME=1CYVAVO", "SQL_NEW_SAPASS=heslo", "REPEAT_PASS=Heslo");
            assertRejected(installer, "VALIDATE_SQL_NEW", "Název instance SQL Serveru musí začínat písmenem.");
            // The password reasons are checked in the first ERROR message, so they are logged
            // together in a single message.
            string message = installer.Messages("ERROR")[0];
            Assert.Contains("Heslo uživatele sa musí mít 8 až 128 znaků.", message);
            Assert.Contains("Heslo a opakované heslo nejsou stejné.", message);
        }

        [Fact]
        public void ValidateDataServerSqlExistChecksTheInputsBeforeConnecting()
        {
            // A missing password is rejected from the inputs alone.
            assertRejected(validate(ValidationActions.ValidateDataServerSqlExist, "SQL_CON_SERVERNAME=sql01", "SQL_CON_WINLOGIN=0", "SQL_CON_USERNAME=sa", "SQL_INSTALLER_USE=0"),
                "VALIDATE_SQL_EXISTING", "Heslo připojení není vyplněno.");

            // An unchosen installer login is reported, not converted.
            Installer installer = validate(ValidationActions.ValidateDataServerSqlExist, "SQL_CON_SERVERNAME=sql01", "SQL_CON_WINLOGIN=1", "SQL_INSTALLER_USE=1");
            assertRejected(installer, "VALIDATE_SQL_EXISTING", "Ověření SQL Serveru pro instalaci není vybráno.");
        }

        [Fact]
        public void ValidateDataServerUserPasswordChecksChoiceAndNewPassword()
        {
            // Choice 0 passes without any ESTI_PASSWORD.
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerUserPassword, "ESTI_PASSWORD_CHOICE=0")["VALIDATE_USER_PASSWORD"]);
            // Five characters are enough for a new password with choice 2.
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerUserPassword, "ESTI_PASSWORD_CHOICE=2", "ESTI_PASSWORD=tajne")["VALIDATE_USER_PASSWORD"]);

            // "abc" has three characters, one below the minimum of four.
            assertRejected(validate(ValidationActions.ValidateDataServerUserPassword, "ESTI_PASSWORD_CHOICE=2", "ESTI_PASSWORD=abc"),
                "VALIDATE_USER_PASSWORD", "Heslo musí mít alespoň 4 znaky.");
            // Choice 3 lies outside the presets.
            assertRejected(validate(ValidationActions.ValidateDataServerUserPassword, "ESTI_PASSWORD_CHOICE=3"),
                "VALIDATE_USER_PASSWORD", "Nevalidní volba výběru typu změny hesla.");
        }

        [Fact]
        public void ValidateDataServerCertificateNeedsAHash()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateDataServerCertificate, "CERTIFICATE_HASH=0123456789abcdef")["VALIDATE_CERT_HASH"]);
            // A hash of only a space counts as empty.
            assertRejected(validate(ValidationActions.ValidateDataServerCertificate, "CERTIFICATE_HASH= "), "VALIDATE_CERT_HASH", "Hash certifikátu musí být vyplněn.");
        }

        [Fact]
        public void ValidateLocalFoldersChecksFolderAndShortcut()
        {
            Assert.Equal("1", validate(ValidationActions.ValidateLocalFolders, @"APPDIR=D:\Cyvavo", "CREATE_DESKTOP_SHORTCUT=0")["VALIDATE_FOLDERS"]);
            // An empty checkbox value is rejected; only 0 and 1 pass.
            assertRejected(validate(ValidationActions.ValidateLocalFolders, @"APPDIR=D:\Cyvavo", "CREATE_DESKTOP_SHORTCUT="),
                "VALIDATE_FOLDERS", "Checkbox vytvořit zástupce na ploše je ve špatném tvaru.");
        }
    }
}
