/*
 * Creates or updates the two application databases on a SQL Server and checks the local server
 * before that. RunInstallScripts opens one server-level connection from SqlConnectionFullInfo,
 * creates each missing database and runs its create script (or runs only the update scripts for
 * one that exists), then makes sure the service user has a Windows login and a db_owner user in
 * both databases, and finally stores the encoded password of the default admin account when one is
 * given. Every script is read from installDirectory\SqlFolderName\folderName, split into batches
 * on GO lines and run over its own connection. All progress and SQL info messages go to the
 * installer log through the shared session.
 */
using Cyvavo.InstallerCustomAction.Classes;
using Cyvavo.InstallerCustomAction.Enums;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.PropertyFolder;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    /// <summary>
    /// Vytvoření a aktualizace databází cyvavo_master a cyvavo_cs a kontroly SQL Serveru
    /// </summary>
    public class SqlScripts
    {
        /// <summary>
        /// Výchozí účet správce v tabulce uživatelů databáze cyvavo_master
        /// </summary>
        private const string DefaultAdminLogin = "esti";

        /// <summary>
        /// Its ConnectionString is used for running scripts and for the password update, and its
        /// DatabaseName for the existence check and CREATE DATABASE.
        /// </summary>
        private readonly ConnectionInfo masterConnection;
        private readonly ConnectionInfo csConnection;
        /// <summary>
        /// The only route to the installer log: scripts, SQL info messages and progress lines are
        /// all logged through it.
        /// </summary>
        private readonly MsiSession session;

        public SqlScripts(ConnectionInfo masterConnection, ConnectionInfo csConnection, MsiSession session)
        {
            this.masterConnection = masterConnection;
            this.csConnection = csConnection;
            this.session = session;
        }

        /// <summary>
        /// Lokální instance SQL Serveru podle registru, stav podle jejich služby
        /// </summary>
        public static List<SqlServerInfo> GetSqlInstances()
        {
            List<SqlServerInfo> instances = new List<SqlServerInfo>();

            using (RegistryKey instanceKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
            {
                // The key is missing when no SQL Server instance is installed, which gives an
                // empty list rather than an error.
                if (instanceKey == null)
                {
                    return instances;
                }

                foreach (string instanceName in instanceKey.GetValueNames())
                {
                    // The default instance runs as the service MSSQLSERVER, a named one as MSSQL$NAME.
                    string serviceName = string.Equals(instanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? instanceName
                        : "MSSQL$" + instanceName;

                    // HostName is always this machine, since only the local registry is read; an
                    // instance whose service is not found gets IsRunning false because
                    // getServiceState then returns an empty string.
                    instances.Add(new SqlServerInfo
                    {
                        InstanceName = instanceName,
                        HostName = Environment.MachineName,
                        IsRunning = getServiceState(serviceName) == "Running"
                    });
                }
            }

            return instances;
        }

        /// <summary>
        /// Zda se podaří otevřít spojení
        /// </summary>
        public static bool CheckValidConnection(string connectionString)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure (a malformed string, an unreachable server, a rejected login) gives
                // false; the connection is disposed on both paths.
                return false;
            }
        }

        /// <summary>
        /// Zda v databázi cyvavo_master existuje výchozí účet správce esti
        /// </summary>
        public static bool CheckDefaultAdminAccountExists(string connectionString)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                // Unlike CheckValidConnection, a failed open or query throws to the caller; the
                // string must point at the database that holds dbo.Users.
                connection.Open();
                return count(connection, "SELECT COUNT(*) FROM [dbo].[Users] WHERE [Login] = @login", "@login", DefaultAdminLogin) > 0;
            }
        }

        /// <summary>
        /// Založí chybějící databáze a spustí jejich skripty, existující databáze aktualizuje.
        /// Uživateli služby založí login a uživatele v obou databázích a nastaví heslo účtu esti.
        /// </summary>
        public void RunInstallScripts(bool runProductStartedViaUI, bool isLocal, SqlConnectionFullInfo fullInfo, string installDirectory)
        {
            // Both flags change only this log line; the steps below are the same either way.
            session.Log($"{Logger.CustomActionDataMessage} SQL skripty: {(isLocal ? "lokální" : "síťová")} instalace, spuštěno {(runProductStartedViaUI ? "z UI" : "bez UI")}", MsiSession.InstallMessage.ACTIONDATA);

            // Server-level connection, built without a database name; it serves the database
            // checks, CREATE DATABASE and CREATE LOGIN.
            using (SqlConnection admin = openConnection(fullInfo.CreateSqlConnectionString()))
            {
                // An existing database gets only its update scripts; a missing one is created and
                // gets only its create script.
                installDatabase(admin, masterConnection, CommonNames.CyvaVoMasterFolderName, CommonNames.DbCyvavoMasterCreateScript, installDirectory);
                installDatabase(admin, csConnection, CommonNames.CyvaVoCsFolderName, CommonNames.DbCyvavoCSCreateScript, installDirectory);

                // Creating the login only when no server principal has that name lets the install
                // run again without CREATE LOGIN failing. FROM WINDOWS requires ServiceUser to
                // name a Windows account.
                if (count(admin, "SELECT COUNT(*) FROM sys.server_principals WHERE name = @name", "@name", fullInfo.ServiceUser) == 0)
                {
                    execute(admin, $"CREATE LOGIN {quoteName(fullInfo.ServiceUser)} FROM WINDOWS");
                }
            }

            // Database users belong to one database, so each database gets its own connection
            // through fullInfo, opened after the server-level connection is closed.
            foreach (string databaseName in new[] { masterConnection.DatabaseName, csConnection.DatabaseName })
            {
                using (SqlConnection database = openConnection(fullInfo.CreateSqlConnectionString(databaseName)))
                {
                    // A user that already exists is left as it is, so it is not added to db_owner
                    // again.
                    if (count(database, "SELECT COUNT(*) FROM sys.database_principals WHERE name = @name", "@name", fullInfo.ServiceUser) == 0)
                    {
                        execute(database, $"CREATE USER {quoteName(fullInfo.ServiceUser)} FOR LOGIN {quoteName(fullInfo.ServiceUser)}");
                        execute(database, $"ALTER ROLE [db_owner] ADD MEMBER {quoteName(fullInfo.ServiceUser)}");
                    }
                }
            }

            // Current (keep the password) gives an empty password, so the account stays as it is.
            string userPassword = fullInfo.UserPassword;
            // Both null and empty skip the update.
            if (!string.IsNullOrEmpty(userPassword))
            {
                // This runs with masterConnection's own connection string, not with fullInfo's
                // credentials. If no row has the esti login, the UPDATE changes nothing and raises
                // no error.
                using (SqlConnection master = openConnection(masterConnection.ConnectionString))
                using (Cryptography cryptography = new Cryptography())
                using (SqlCommand command = new SqlCommand("UPDATE [dbo].[Users] SET [Password] = @password WHERE [Login] = @login", master))
                {
                    command.Parameters.AddWithValue("@password", cryptography.EncodeToShaString(userPassword));
                    command.Parameters.AddWithValue("@login", DefaultAdminLogin);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Spustí aktualizační skripty obou databází
        /// </summary>
        public void RunUpdateScripts(string installDirectory)
        {
            // No existence check happens here; a missing script folder makes Directory.GetFiles
            // throw.
            runUpdateScripts(masterConnection, CommonNames.CyvaVoMasterFolderName, CommonNames.DbCyvavoMasterCreateScript, installDirectory);
            runUpdateScripts(csConnection, CommonNames.CyvaVoCsFolderName, CommonNames.DbCyvavoCSCreateScript, installDirectory);
        }

        private void installDatabase(SqlConnection admin, ConnectionInfo database, string folderName, string createScript, string installDirectory)
        {
            if (count(admin, "SELECT COUNT(*) FROM sys.databases WHERE name = @name", "@name", database.DatabaseName) > 0)
            {
                runUpdateScripts(database, folderName, createScript, installDirectory);
                return;
            }

            execute(admin, $"CREATE DATABASE {quoteName(database.DatabaseName)}");
            // The full path is installDirectory\SqlFolderName\folderName\createScript; the update
            // scripts do not run after it.
            runScript(database, Path.Combine(installDirectory, CommonNames.SqlFolderName, folderName, createScript));
        }

        /// <summary>
        /// Skripty .sql ve složce databáze kromě skriptu pro vytvoření, seřazené podle názvu
        /// </summary>
        private void runUpdateScripts(ConnectionInfo database, string folderName, string createScript, string installDirectory)
        {
            string folder = Path.Combine(installDirectory, CommonNames.SqlFolderName, folderName);

            // Only the folder itself is searched, and the names are compared ordinally, ignoring
            // case. Example: "002_b.sql", "001_a.sql" and the create script give 001_a then 002_b,
            // while "10.sql" would run before "2.sql".
            IEnumerable<string> scripts = Directory.GetFiles(folder, "*.sql")
                .Where(path => !string.Equals(Path.GetFileName(path), createScript, StringComparison.OrdinalIgnoreCase))
                .OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase);

            foreach (string script in scripts)
            {
                runScript(database, script);
            }
        }

        /// <summary>
        /// Spustí skript po dávkách oddělených řádky GO
        /// </summary>
        private void runScript(ConnectionInfo database, string scriptPath)
        {
            session.Log($"{Logger.CustomActionDataMessage} {database.DatabaseName}: {Path.GetFileName(scriptPath)}", MsiSession.InstallMessage.ACTIONDATA);

            // A separator is a line holding only GO and whitespace, in any case; "GO 5" does not
            // match and stays inside its batch. Example: "CREATE TABLE t(...)\nGO\nINSERT ..."
            // gives two batches.
            string[] batches = Regex.Split(File.ReadAllText(scriptPath), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);

            // Batches run in file order with no transaction: one that throws stops the rest of
            // this script and of the scripts after it, while the earlier batches stay applied.
            using (SqlConnection connection = openConnection(database.ConnectionString))
            {
                foreach (string batch in batches.Where(batch => !string.IsNullOrWhiteSpace(batch)))
                {
                    execute(connection, batch);
                }
            }
        }

        private SqlConnection openConnection(string connectionString)
        {
            // The caller owns the returned open connection and must dispose it. The handler is
            // attached before Open.
            SqlConnection connection = new SqlConnection(connectionString);
            // Messages of low severity (PRINT and warnings) do not stop the scripts, they only go to the log.
            connection.InfoMessage += (sender, e) => Logger.Log(session, e.Message, LogType.SqlInfoError);
            connection.Open();
            return connection;
        }

        private static void execute(SqlConnection connection, string sql)
        {
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }

        private static int count(SqlConnection connection, string sql, string parameterName, string value)
        {
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddWithValue(parameterName, value);
                // With no row, ExecuteScalar gives null, which Convert.ToInt32 turns into 0.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Název databáze, loginu nebo uživatele jako identifikátor v hranatých závorkách
        /// </summary>
        private static string quoteName(string name)
        {
            // A closing bracket is doubled, so "a]b" becomes "[a]]b]" and cannot end the
            // identifier early.
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Stav služby podle WMI (Running, Stopped...), prázdný pokud služba neexistuje
        /// </summary>
        private static string getServiceState(string serviceName)
        {
            // Backslash and quote are escaped for the WQL string literal; "MSSQL$SQLEXPRESS"
            // passes unchanged.
            string escapedServiceName = serviceName.Replace("\\", "\\\\").Replace("'", "\\'");

            using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Service WHERE Name = '{escapedServiceName}'"))
            {
                using (var services = searcher.Get())
                {
                    foreach (var service in services)
                    {
                        // The first matching service decides; a missing State value gives an empty
                        // string.
                        return service["State"]?.ToString() ?? string.Empty;
                    }
                }
            }

            return string.Empty;
        }
    }
}
