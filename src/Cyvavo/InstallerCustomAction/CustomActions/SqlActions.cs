/*
 * These are Windows Installer custom action entry points. Each one takes an MSI handle string,
 * wraps it in an MsiSession, and returns 0 on success or 1 after logging any exception through
 * that session. Two methods work on installer properties: one lists SQL Server instances for a
 * combo box, and one records whether a named instance exists. The other four read
 * semicolon-separated CustomActionData and build connection settings. From those settings they
 * create two ConnectionInfo objects, one per database name, and hand both to SqlScripts to run
 * install or update scripts. The data-server variants take credentials and authentication choices,
 * while the local variants always use integrated security and LocalSystem.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyvavo.InstallerCustomAction.Classes;
using Cyvavo.InstallerCustomAction.Enums;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.Helpers;

namespace Cyvavo.InstallerCustomAction.CustomActions
{
    public class SqlActions
    {
        /// <summary>
        /// Builds the combo box data as the header "SQL_CON_SERVERNAME" followed by one
        /// "|value#text" entry per instance, with FullName used as both value and text. For
        /// instances A and B the result is "SQL_CON_SERVERNAME|A#A|B#B". With no instances, only
        /// the header is written.
        /// </summary>
        public static int GetDataServerSqlInstances(string aMsiHandle)
        {
            // The session is created outside the try block so that the catch block can log through
            // it.
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("SQL_CON_SERVERNAME");

                foreach (SqlServerInfo sqlServer in SqlScripts.GetSqlInstances())
                {
                    sb.Append("|" + sqlServer.FullName + "#" + sqlServer.FullName);
                }

                // The complete list is written in a single property set, after enumeration has
                // finished, so a failure during enumeration leaves the property untouched.
                session.SetProperty("AI_COMBOBOX_DATA", sb.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, "Nepodařilo se načíst SQL Servery: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }

        /// <summary>
        /// Stores the existence check as the string form of a bool in SQL_SERVER_EXIST, so
        /// installer conditions can test it.
        /// </summary>
        public static int CheckDataServerSqlInstanceExists(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                // The property value is trimmed first, so leading or trailing spaces typed by the
                // user do not affect the lookup.
                bool exists = CommonActions.ExistsSqlServer(session.GetProperty("SQL_NEW_INSTANCENAME").Trim());

                session.SetProperty("SQL_SERVER_EXIST", Util.BoolToString(exists));
                return 0;
            }
            catch (Exception ex)
            {
                // On failure the flag is still set explicitly to false, so later steps see a
                // definite value rather than a stale one.
                session.SetProperty("SQL_SERVER_EXIST", Util.BoolToString(false));
                Logger.Log(session, "Nastala chyba při kontrole existence SQL Serveru: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }

        /// <summary>
        /// Reads fifteen positional fields. Their order must match the order in which
        /// CustomActionData was composed. Fewer than fifteen fields raises
        /// IndexOutOfRangeException, which is caught and returns 1. Split has no escaping, so a
        /// value containing ';' shifts every later field.
        /// </summary>
        public static int RunDataServerInstallScripts(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                //Retrieve values store in custom action
                string[] parameters = session.CustomActionData.Split(';');
                string installDirectory = Util.ConvertValue<string>(parameters[0]);
                string serverName = Util.ConvertValue<string>(parameters[1]);
                string sqlAdminUser = Util.ConvertValue<string>(parameters[2]);
                string sqlAdminPassword = Util.ConvertValue<string>(parameters[3]);
                bool integratedSecurity = Util.ConvertValue<bool>(parameters[4]);
                string useSqlAuthenticationString = parameters[5];
                // A blank field means false without calling ConvertValue, so an unset property
                // does not have to parse as a bool.
                bool useSqlAuthentication = !string.IsNullOrWhiteSpace(useSqlAuthenticationString) && Util.ConvertValue<bool>(useSqlAuthenticationString);
                string sqlConnectUser = Util.ConvertValue<string>(parameters[6]);
                string sqlConnectPassword = Util.ConvertValue<string>(parameters[7]);
                bool adminUserCreateSqlServerLogins = Util.ConvertValue<bool>(parameters[8]);
                string instanceName = Util.GetNewInstanceDataSource(Util.ConvertValue<string>(parameters[9]));
                bool createNewInstance = Util.ConvertValue<bool>(parameters[10]);
                string adminUserPassword = Util.ConvertValue<string>(parameters[11]);
                int adminUserPasswordPreset = Util.ConvertValue<int>(parameters[12]);
                string serviceUser = Util.ConvertValue<string>(parameters[13]);
                // The test is inverted: an empty field 14 yields true, and any non-blank content
                // yields false.
                bool runProductStartedViaUI = string.IsNullOrWhiteSpace(parameters[14]);

                //Install scripts
                bool integratedSecurityFinal = (createNewInstance || (useSqlAuthentication ? adminUserCreateSqlServerLogins : integratedSecurity));
                SqlConnectionSimpleInfo simpleInfo = new SqlConnectionSimpleInfo()
                {
                    ServerName = createNewInstance ? instanceName : serverName,
                    IntegratedSecurity = integratedSecurityFinal,
                    UserID = useSqlAuthentication ? sqlConnectUser : sqlAdminUser,
                    Password = useSqlAuthentication ? sqlConnectPassword : sqlAdminPassword
                };

                // The full settings ignore the SQL authentication choice. They always carry the
                // admin credentials and are integrated whenever a new instance is created or
                // integrated security is on.
                bool fullIntegratedSecurity = (createNewInstance || integratedSecurity);
                SqlConnectionFullInfo fullInfo = new SqlConnectionFullInfo()
                {
                    ServerName = createNewInstance ? instanceName : serverName,
                    IntegratedSecurity = fullIntegratedSecurity,
                    UserID = sqlAdminUser,
                    Password = sqlAdminPassword,
                    AdminUserPasswordChoice = (AdminUserPasswordPreset)adminUserPasswordPreset,
                    UserPassword = adminUserPassword,
                    ServiceUser = serviceUser
                };

                // The SQL authentication flag picks the same settings source for both databases,
                // so the two connections never mix credentials.
                ConnectionInfo masterConn = useSqlAuthentication ? simpleInfo.CreateConnectionInfo("cyvavo_master") : fullInfo.CreateConnectionInfo("cyvavo_master");
                ConnectionInfo csConn = useSqlAuthentication ? simpleInfo.CreateConnectionInfo("cyvavo_cs") : fullInfo.CreateConnectionInfo("cyvavo_cs");

                SqlScripts ss = new SqlScripts(masterConn, csConn, session);
                // fullInfo is passed whichever settings built the connections. The second argument
                // is false here and true in the local install.
                ss.RunInstallScripts(runProductStartedViaUI, false, fullInfo, installDirectory);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, "Nastala chyba při instalaci/opravy při spuštění SQL scriptů: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }

        /// <summary>
        /// Reads six positional fields. The password preset is fixed to Current with an empty user
        /// password, so no password is supplied from this path.
        /// </summary>
        public static int RunDataServerUpdateScripts(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                //Retrieve values store in custom action
                string[] parameters = session.CustomActionData.Split(';');
                string installDirectory = Util.ConvertValue<string>(parameters[0]);
                string serverName = Util.ConvertValue<string>(parameters[1]);
                string sqlAdminUser = Util.ConvertValue<string>(parameters[2]);
                string sqlAdminPassword = Util.ConvertValue<string>(parameters[3]);
                bool integratedSecurity = Util.ConvertValue<bool>(parameters[4]);
                string serviceUser = Util.ConvertValue<string>(parameters[5]);
                
                //Update scripts
                SqlConnectionFullInfo fullInfo = new SqlConnectionFullInfo()
                {
                    ServerName = serverName,
                    IntegratedSecurity = integratedSecurity,
                    UserID = sqlAdminUser,
                    Password = sqlAdminPassword,
                    AdminUserPasswordChoice = AdminUserPasswordPreset.Current,
                    UserPassword = string.Empty,
                    ServiceUser = serviceUser
                };

                // Both connections come from the same admin settings, differing only in database
                // name.
                ConnectionInfo masterConn = fullInfo.CreateConnectionInfo("cyvavo_master");
                ConnectionInfo csConn = fullInfo.CreateConnectionInfo("cyvavo_cs");

                SqlScripts ss = new SqlScripts(masterConn, csConn, session);
                ss.RunUpdateScripts(installDirectory);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, "Nastala chyba při spuštění update SQL scriptů: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }

        /// <summary>
        /// The local install takes three fields and uses fixed settings: integrated security, empty
        /// credentials, the Default preset and LocalSystem as the service user.
        /// </summary>
        public static int RunLocalInstallScripts(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                //Retrieve values store in custom action
                string[] parameters = session.CustomActionData.Split(';');
                // The scripts folder is a "Data Server" subfolder of the given path; for example,
                // "C:\App" becomes "C:\App\Data Server".
                string installDirectory = Path.Combine(Util.ConvertValue<string>(parameters[0]), @"Data Server");
                string instanceNameString = Util.ConvertValue<string>(parameters[1]);
                // As in the data-server install, an empty field means true.
                bool runProductStartedViaUI = string.IsNullOrWhiteSpace(parameters[2]);

                //Running install scripts
                string instanceName = Util.GetNewInstanceDataSource(instanceNameString);

                SqlConnectionFullInfo fullInfo = new SqlConnectionFullInfo()
                {
                    ServerName = instanceName,
                    IntegratedSecurity = true,
                    UserID = string.Empty,
                    Password = string.Empty,
                    AdminUserPasswordChoice = AdminUserPasswordPreset.Default,
                    UserPassword = string.Empty,
                    ServiceUser = "LocalSystem"
                };

                ConnectionInfo masterConn = fullInfo.CreateConnectionInfo("cyvavo_master");
                ConnectionInfo csConn = fullInfo.CreateConnectionInfo("cyvavo_cs");
                SqlScripts ss = new SqlScripts(masterConn, csConn, session);

                // The second argument is true here, in contrast to the data-server install.
                ss.RunInstallScripts(runProductStartedViaUI, true, fullInfo, installDirectory);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, "Nastala chyba při instalaci/opravy při spuštění SQL scriptů: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }

        /// <summary>
        /// The local update reads two fields and mirrors the local install's fixed settings.
        /// </summary>
        public static int RunLocalUpdateScripts(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                //Retrieve values store in custom action
                string[] parameters = session.CustomActionData.Split(';');
                // The same "Data Server" subfolder is used as in the local install, so both look
                // in one scripts location.
                string installDirectory = Path.Combine(Util.ConvertValue<string>(parameters[0]), @"Data Server");

                //Update scripts
                SqlConnectionFullInfo fullInfo = new SqlConnectionFullInfo()
                {
                    ServerName = Util.ConvertValue<string>(parameters[1]),
                    IntegratedSecurity = true,
                    UserID = string.Empty,
                    Password = string.Empty,
                    AdminUserPasswordChoice = AdminUserPasswordPreset.Default,
                    UserPassword = string.Empty,
                    ServiceUser = "LocalSystem"
                };

                ConnectionInfo masterConn = fullInfo.CreateConnectionInfo("cyvavo_master");
                ConnectionInfo csConn = fullInfo.CreateConnectionInfo("cyvavo_cs");
                SqlScripts ss = new SqlScripts(masterConn, csConn, session);

                // Only the install directory is passed; the connection settings reach SqlScripts
                // through the two ConnectionInfo objects.
                ss.RunUpdateScripts(installDirectory);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log(session, "Nastala chyba při spuštění update SQL scriptů: " + Chars.Enter + ex.Message + Chars.Enter, LogType.SqlFatalError);
                return 1;
            }
        }
    }
}
