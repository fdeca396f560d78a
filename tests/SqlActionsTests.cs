/*
 * Integration tests that run the SQL custom actions through Installer sessions against a live SQL
 * Server on localhost, then query the resulting databases directly as sa. Most tests copy the
 * shipped .sql scripts into a temporary TestFolder, start an action with a CustomActionData string
 * or session properties, and assert its return code, output properties, logged ERROR messages or
 * database contents. The registry tests write instance entries under HKLM through TestKey, which
 * deletes the key again on dispose.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Cyvavo.InstallerCustomAction.CustomActions;
using Cyvavo.InstallerCustomAction.Helpers;
using Xunit;

namespace Cyvavo.InstallerCustomAction.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in that the test command starts; its port, instance name
    /// and sa password come from the environment.
    /// </summary>
    public class SqlActionsTests
    {
        /// <summary>
        /// Its values map instance names to instance ids, for example MSSQLSERVER to
        /// MSSQL15.MSSQLSERVER; the tests write their own values and TestKey removes the whole key
        /// afterwards.
        /// </summary>
        private const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>
        /// Static fields are set in declaration order through setting, so one missing variable
        /// makes the type initializer throw and every test in the class fails.
        /// </summary>
        private static readonly string instance = setting("CYVAVO_SQL_INSTANCE");
        private static readonly string saPassword = setting("CYVAVO_SQL_SA_PASSWORD");
        /// <summary>
        /// The comma form is the SQL client's host,port syntax: port 14330 gives "localhost,14330".
        /// </summary>
        private static readonly string server = "localhost," + setting("CYVAVO_SQL_PORT");

        /// <summary>
        /// Throws instead of returning null, so a missing variable fails at once with a message
        /// that names it.
        /// </summary>
        private static string setting(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} is not set: run the tests with scripts/test");

        /// <summary>
        /// Gives the value expected in Users.Password for a plain password, so assertions compare
        /// against what the actions should store.
        /// </summary>
        private static string hash(string password)
        {
            using (Cryptography cryptography = new Cryptography())
            {
                return cryptography.EncodeToShaString(password);
            }
        }

        /// <summary>
        /// Opens a new sa connection to the given database for each call and returns the first
        /// column of the first row; COUNT(*) comes back as an int, which is why the tests compare
        /// it with the int 1.
        /// </summary>
        private static object scalar(string database, string sql, string parameter = null)
        {
            using (SqlConnection connection = new SqlConnection($"Data Source={server};Initial Catalog={database};User ID=sa;Password={saPassword}"))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // A parameter whose value is null counts as not supplied when the command runs, so
                // DBNull.Value is sent instead; queries that never mention @value ignore the extra
                // parameter.
                command.Parameters.AddWithValue("@value", (object)parameter ?? DBNull.Value);
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// An install directory with the shipped scripts, as the installer lays it out
        /// </summary>
        private static TestFolder installDirectory(string subfolder = "")
        {
            TestFolder folder = new TestFolder();
            // TrimEnd makes the +1 below skip exactly one separator. For base C:\bin and script
            // C:\bin\SqlScripts\CyvavoCS\x.sql, the relative path is SqlScripts\CyvavoCS\x.sql,
            // and with subfolder "Data Server" the copy goes to Data
            // Server\SqlScripts\CyvavoCS\x.sql.
            string shipped = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            foreach (string script in Directory.GetFiles(Path.Combine(shipped, "SqlScripts"), "*.sql", SearchOption.AllDirectories))
            {
                folder.Write(Path.Combine(subfolder, script.Substring(shipped.Length + 1)), File.ReadAllText(script));
            }
            return folder;
        }

        /// <summary>
        /// Semicolon-separated positional data: directory, server, login sa, the given password,
        /// fixed fields, New-Pass, the preset and the account CORP\svc-data. The tests expect
        /// preset 2 to store the hash of New-Pass, 1 to keep the stored password and 0 to store the
        /// hash of "esti".
        /// </summary>
        private static string installData(string directory, string password, string preset) =>
            $@"CustomActionData={directory};{server};sa;{password};0;;;;0;;0;New-Pass;{preset};CORP\svc-data;";

        private static void install(string directory, string preset = "0")
        {
            Assert.Equal(0, new Installer(installData(directory, saPassword, preset)).Run(SqlActions.RunDataServerInstallScripts));
        }

        [Fact]
        public void GetDataServerSqlInstancesListsTheRegisteredInstances()
        {
            using (TestKey instances = new TestKey(InstanceNamesKey))
            {
                instances.Key.SetValue("MSSQLSERVER", "MSSQL15.MSSQLSERVER");
                instances.Key.SetValue("CYVAVOTEST", "MSSQL15.CYVAVOTEST");
                Installer installer = new Installer();

                Assert.Equal(0, installer.Run(SqlActions.GetDataServerSqlInstances));
                string host = Environment.MachineName;
                // The first item is the property that the list fills; the rest are display#value
                // pairs.
                string[] items = installer["AI_COMBOBOX_DATA"].Split('|');
                Assert.Equal("SQL_CON_SERVERNAME", items[0]);
                // The default instance MSSQLSERVER is listed as the bare host name and a named one
                // as host\name; ordering by length makes the check independent of the registry's
                // enumeration order.
                Assert.Equal(new[] { $"{host}#{host}", $@"{host}\CYVAVOTEST#{host}\CYVAVOTEST" }, items.Skip(1).OrderBy(item => item.Length));
            }
        }

        [Fact]
        public void CheckDataServerSqlInstanceExistsTrimsTheName()
        {
            using (TestKey instances = new TestKey(InstanceNamesKey))
            {
                instances.Key.SetValue("CYVAVOTEST", "MSSQL15.CYVAVOTEST");

                // The test expects a match for CYVAVOTEST despite the surrounding spaces and lower
                // case.
                Installer typed = new Installer("SQL_NEW_INSTANCENAME= cyvavotest ");
                Assert.Equal(0, typed.Run(SqlActions.CheckDataServerSqlInstanceExists));
                Assert.Equal("1", typed["SQL_SERVER_EXIST"]);

                // An unregistered name still returns 0 and reports its result only through
                // SQL_SERVER_EXIST.
                Installer other = new Installer("SQL_NEW_INSTANCENAME=OTHER");
                Assert.Equal(0, other.Run(SqlActions.CheckDataServerSqlInstanceExists));
                Assert.Equal("0", other["SQL_SERVER_EXIST"]);
            }
        }

        [Fact]
        public void RunDataServerInstallScriptsCreatesAndRepairsTheDatabases()
        {
            using (TestFolder folder = installDirectory())
            {
                install(folder.Path, "2");
                const string password = "SELECT [Password] FROM [dbo].[Users] WHERE [Login] = @value";
                Assert.Equal(hash("New-Pass"), scalar("cyvavo_master", password, "esti"));
                // The account must exist both as a server login in master and as a database user
                // in cyvavo_cs.
                Assert.Equal(1, scalar("master", "SELECT COUNT(*) FROM sys.server_principals WHERE name = @value", @"CORP\svc-data"));
                Assert.Equal(1, scalar("cyvavo_cs", "SELECT COUNT(*) FROM sys.database_principals WHERE name = @value", @"CORP\svc-data"));

                // A repair run finds everything in place; "keep current" leaves the password alone.
                install(folder.Path, "1");
                Assert.Equal(hash("New-Pass"), scalar("cyvavo_master", password, "esti"));

                install(folder.Path, "0");
                // Preset 0 sets the password back to the hash of "esti".
                Assert.Equal(hash("esti"), scalar("cyvavo_master", password, "esti"));
            }
        }

        [Fact]
        public void RunDataServerInstallScriptsFailsWithAWrongPassword()
        {
            using (TestFolder folder = installDirectory())
            {
                Installer installer = new Installer(installData(folder.Path, "wrong", "0"));

                // A failed login makes the action return 1 and log an ERROR whose text carries the
                // SqlException message.
                Assert.Equal(1, installer.Run(SqlActions.RunDataServerInstallScripts));
                Assert.Contains(installer.Messages("ERROR"), m => m.StartsWith("[SQL FATAL ERROR]: Nastala chyba při instalaci/opravy") && m.Contains("Login failed for user 'sa'."));
            }
        }

        [Fact]
        public void RunDataServerUpdateScriptsRunsTheUpdatesOfBothDatabases()
        {
            using (TestFolder folder = installDirectory())
            {
                install(folder.Path);
                // A random table name keeps repeated runs against the same server from colliding.
                string table = "Update_" + Guid.NewGuid().ToString("N");
                // The GO separators split the script into two batches, so the table exists before
                // the INSERT; one row in each database shows both batches ran.
                string update = $"CREATE TABLE [dbo].[{table}] ([Id] INT NOT NULL)\nGO\nINSERT INTO [dbo].[{table}] ([Id]) VALUES (1)\nGO\n";
                folder.Write(@"SqlScripts/CyvaVoMaster/0001_update.sql", update);
                folder.Write(@"SqlScripts/CyvavoCS/0001_update.sql", update);

                // The update action takes shorter data: directory, server, login, password, a flag
                // and an account.
                Assert.Equal(0, new Installer($"CustomActionData={folder.Path};{server};sa;{saPassword};0;svc").Run(SqlActions.RunDataServerUpdateScripts));
                Assert.Equal(1, scalar("cyvavo_master", $"SELECT COUNT(*) FROM [dbo].[{table}]"));
                Assert.Equal(1, scalar("cyvavo_cs", $"SELECT COUNT(*) FROM [dbo].[{table}]"));
            }
        }

        [Fact]
        public void RunLocalInstallScriptsUsesAWindowsLoginToTheNamedInstance()
        {
            // The scripts are nested under a "Data Server" subfolder, unlike the data server
            // tests.
            using (TestFolder folder = installDirectory("Data Server"))
            {
                // Only directory and instance are passed: no login or password, so the action
                // connects with the Windows account.
                Installer installer = new Installer($"CustomActionData={folder.Path};{instance};");

                Assert.Equal(0, installer.Run(SqlActions.RunLocalInstallScripts));
                Assert.Equal(1, scalar("cyvavo_master", "SELECT COUNT(*) FROM sys.database_principals WHERE name = @value", @"NT AUTHORITY\SYSTEM"));
                Assert.Equal(hash("esti"), scalar("cyvavo_master", "SELECT [Password] FROM [dbo].[Users] WHERE [Login] = @value", "esti"));
            }
        }

        [Fact]
        public void RunLocalUpdateScriptsUsesAWindowsLogin()
        {
            using (TestFolder folder = installDirectory("Data Server"))
            {
                Assert.Equal(0, new Installer($"CustomActionData={folder.Path};{instance};").Run(SqlActions.RunLocalInstallScripts));
                string table = "Local_" + Guid.NewGuid().ToString("N");
                folder.Write(@"Data Server/SqlScripts/CyvavoCS/0001_update.sql", $"CREATE TABLE [{table}] ([Id] INT)");

                // Here the server is given as machine\instance rather than the bare instance name.
                Assert.Equal(0, new Installer($@"CustomActionData={folder.Path};{Environment.MachineName}\{instance}").Run(SqlActions.RunLocalUpdateScripts));
                // A count of 0 shows the table was created (the query would throw otherwise) and
                // is empty.
                Assert.Equal(0, scalar("cyvavo_cs", $"SELECT COUNT(*) FROM [{table}]"));
            }
        }

        [Fact]
        public void ValidateDataServerSqlExistTestsTheConnection()
        {
            // Both sessions share these properties and differ only in the password set below.
            string[] connection = { "SQL_CON_SERVERNAME=" + server, "SQL_CON_WINLOGIN=0", "SQL_CON_USERNAME=sa", "SQL_INSTALLER_USE=0" };

            Installer valid = new Installer(connection);
            valid.Session.SetProperty("SQL_CON_USERPASS", saPassword);
            Assert.Equal(0, valid.Run(ValidationActions.ValidateDataServerSqlExist));
            Assert.Equal("1", valid["VALIDATE_SQL_EXISTING"]);

            Installer wrong = new Installer(connection);
            wrong.Session.SetProperty("SQL_CON_USERPASS", "wrong");
            // A failed connection is still reported as OK; the verdict is only in
            // VALIDATE_SQL_EXISTING and the ERROR log.
            Assert.Equal(0, wrong.Run(ValidationActions.ValidateDataServerSqlExist));
            Assert.Equal("0", wrong["VALIDATE_SQL_EXISTING"]);
            Assert.Contains(wrong.Messages("ERROR"), m => m.StartsWith("Nepodařilo se navázat spojení s instancí databáze"));
        }

        [Fact]
        public void ValidateDataServerUserPasswordKeepsTheCurrentPasswordOnlyWithTheAdminAccount()
        {
            using (TestFolder folder = installDirectory())
            {
                install(folder.Path);
                string[] properties = { "ESTI_PASSWORD_CHOICE=1", "SQL_CON_SERVERNAME=" + server, "SQL_CON_WINLOGIN=0", "SQL_CON_USERNAME=sa", "SQL_CON_USERPASS=" + saPassword };

                Installer installer = new Installer(properties);
                Assert.Equal(0, installer.Run(ValidationActions.ValidateDataServerUserPassword));
                Assert.Equal("1", installer["VALIDATE_USER_PASSWORD"]);

                // Without the "esti" row, choice 1 ("keep current") must be rejected.
                scalar("cyvavo_master", "DELETE FROM [dbo].[Users] WHERE [Login] = @value", "esti");
                try
                {
                    Installer withoutAdmin = new Installer(properties);
                    Assert.Equal(0, withoutAdmin.Run(ValidationActions.ValidateDataServerUserPassword));
                    Assert.Equal("0", withoutAdmin["VALIDATE_USER_PASSWORD"]);
                    Assert.Contains(withoutAdmin.Messages("ERROR"), m => m.StartsWith("Nelze zvolit volbu 'Ponechat aktuální'"));
                }
                finally
                {
                    // Restores the row even when an assertion fails, so later tests find it; the
                    // hash is written as a literal while the login goes through @value.
                    scalar("cyvavo_master", $"INSERT INTO [dbo].[Users] ([Login], [Password]) VALUES (@value, N'{hash("esti")}')", "esti");
                }
            }
        }
    }
}
