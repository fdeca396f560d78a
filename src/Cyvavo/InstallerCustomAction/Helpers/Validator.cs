using Cyvavo.InstallerCustomAction.Enums;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    /// <summary>
    /// Kontroly hodnot zadaných v dialozích instalátoru
    /// </summary>
    public class Validator
    {
        public static Validator Instance { get; } = new Validator();

        public int MinPort => 1;

        public int MaxPort => 65535;

        /// <summary>
        /// Znaky, které Windows nepovolují v cestě (dvojtečka je povolena jen za písmenem disku,
        /// lomítko Windows berou jako oddělovač)
        /// </summary>
        private static readonly char[] invalidPathChars = { '<', '>', ':', '"', '|', '?', '*' };

        /// <summary>
        /// Znaky, které Windows nepovolují v názvu účtu
        /// </summary>
        private static readonly char[] invalidAccountChars = { '"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@' };

        /// <summary>
        /// Znaky, které Windows nepovolují v názvu domény (NetBIOS)
        /// </summary>
        private static readonly char[] invalidDomainChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Vyhrazená slova Transact-SQL, SQL Server je jako název instance nepřijme. Delší slova
        /// odmítne už limit 16 znaků.
        /// </summary>
        private static readonly string[] reservedKeywords =
        {
            "ADD", "ALL", "ALTER", "AND", "ANY", "AS", "ASC", "AUTHORIZATION", "BACKUP", "BEGIN", "BETWEEN", "BREAK",
            "BROWSE", "BULK", "BY", "CASCADE", "CASE", "CHECK", "CHECKPOINT", "CLOSE", "CLUSTERED", "COALESCE",
            "COLLATE", "COLUMN", "COMMIT", "COMPUTE", "CONSTRAINT", "CONTAINS", "CONTAINSTABLE", "CONTINUE", "CONVERT",
            "CREATE", "CROSS", "CURRENT", "CURRENT_DATE", "CURRENT_TIME", "CURRENT_USER", "CURSOR", "DATABASE", "DBCC",
            "DEALLOCATE", "DECLARE", "DEFAULT", "DELETE", "DENY", "DESC", "DISK", "DISTINCT", "DISTRIBUTED", "DOUBLE",
            "DROP", "DUMP", "ELSE", "END", "ERRLVL", "ESCAPE", "EXCEPT", "EXEC", "EXECUTE", "EXISTS", "EXIT",
            "EXTERNAL", "FETCH", "FILE", "FILLFACTOR", "FOR", "FOREIGN", "FREETEXT", "FREETEXTTABLE", "FROM", "FULL",
            "FUNCTION", "GOTO", "GRANT", "GROUP", "HAVING", "HOLDLOCK", "IDENTITY", "IDENTITY_INSERT", "IDENTITYCOL",
            "IF", "IN", "INDEX", "INNER", "INSERT", "INTERSECT", "INTO", "IS", "JOIN", "KEY", "KILL", "LEFT", "LIKE",
            "LINENO", "LOAD", "MERGE", "NATIONAL", "NOCHECK", "NONCLUSTERED", "NOT", "NULL", "NULLIF", "OF", "OFF",
            "OFFSETS", "ON", "OPEN", "OPENDATASOURCE", "OPENQUERY", "OPENROWSET", "OPENXML", "OPTION", "OR", "ORDER",
            "OUTER", "OVER", "PERCENT", "PIVOT", "PLAN", "PRECISION", "PRIMARY", "PRINT", "PROC", "PROCEDURE",
            "PUBLIC", "RAISERROR", "READ", "READTEXT", "RECONFIGURE", "REFERENCES", "REPLICATION", "RESTORE",
            "RESTRICT", "RETURN", "REVERT", "REVOKE", "RIGHT", "ROLLBACK", "ROWCOUNT", "ROWGUIDCOL", "RULE", "SAVE",
            "SCHEMA", "SECURITYAUDIT", "SELECT", "SESSION_USER", "SET", "SETUSER", "SHUTDOWN", "SOME", "STATISTICS",
            "SYSTEM_USER", "TABLE", "TABLESAMPLE", "TEXTSIZE", "THEN", "TO", "TOP", "TRAN", "TRANSACTION", "TRIGGER",
            "TRUNCATE", "TRY_CONVERT", "TSEQUAL", "UNION", "UNIQUE", "UNPIVOT", "UPDATE", "UPDATETEXT", "USE", "USER",
            "VALUES", "VARYING", "VIEW", "WAITFOR", "WHEN", "WHERE", "WHILE", "WITH", "WRITETEXT"
        };

        /// <summary>
        /// Celé číslo v rozsahu MinPort - MaxPort
        /// </summary>
        public bool IsValidPort(string port)
        {
            return int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                   && value >= MinPort && value <= MaxPort;
        }

        /// <summary>
        /// Absolutní cesta Windows: písmeno disku a ":\", nebo "\\server\sdílení" (lomítko platí jako
        /// zpětné lomítko). Hodnoty jsou cesty Windows i při běhu na jiném systému, proto se nepoužívá
        /// třída Path.
        /// </summary>
        public bool IsValidFolderPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl))
            {
                return false;
            }

            path = path.Replace('/', '\\');
            if (path.Length >= 3 && isAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\')
            {
                return path.IndexOfAny(invalidPathChars, 3) < 0;
            }

            if (path.StartsWith(@"\\"))
            {
                // Server and share are both required, so "\\server" alone is not a folder path.
                string[] parts = path.Substring(2).Split('\\');
                return parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0
                       && path.IndexOfAny(invalidPathChars) < 0;
            }

            return false;
        }

        /// <summary>
        /// Hodnota zaškrtávacího pole: "0" nebo "1"
        /// </summary>
        public bool IsValidCheckbox(string value)
        {
            return value == "0" || value == "1";
        }

        public bool IsValidServerName(string serverName)
        {
            return IsValidString(serverName);
        }

        public bool IsValidString(string value)
        {
            return !string.IsNullOrWhiteSpace(value);
        }

        public bool IsValidSqlServerName(string serverName)
        {
            return IsValidString(serverName);
        }

        public bool IsValidSqlUserId(string userId)
        {
            return IsValidString(userId);
        }

        public bool IsValidSqlPassword(string password)
        {
            return IsValidString(password);
        }

        /// <summary>
        /// Účet služby ve tvaru "uzivatel", "DOMENA\uzivatel", ".\uzivatel" nebo "uzivatel@domena"
        /// (také LocalSystem)
        /// </summary>
        public bool IsValidWindowsUserName(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                return false;
            }

            int backslash = userName.IndexOf('\\');
            if (backslash >= 0)
            {
                string domain = userName.Substring(0, backslash);
                bool isValidDomain = domain == "." ||
                                     (!string.IsNullOrWhiteSpace(domain) && !domain.StartsWith(".")
                                      && domain.IndexOfAny(invalidDomainChars) < 0 && !domain.Any(char.IsControl));
                return isValidDomain && isValidAccountName(userName.Substring(backslash + 1));
            }

            int at = userName.LastIndexOf('@');
            if (at >= 0)
            {
                string domain = userName.Substring(at + 1);
                bool isValidDomain = domain.Length > 0 && domain.All(c => isAsciiLetter(c) || char.IsDigit(c) || c == '-' || c == '.');
                return isValidDomain && isValidAccountName(userName.Substring(0, at));
            }

            return isValidAccountName(userName);
        }

        /// <summary>
        /// Povolená adresa: vyplněná IP adresa (IPv4 ve tvaru čtyř čísel, nebo IPv6)
        /// </summary>
        public bool IsValidAllowedAddress(string address)
        {
            if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address, out IPAddress ip))
            {
                return false;
            }

            // IPAddress.TryParse also takes shortened IPv4 forms such as "10.1", which are not
            // meant here.
            return ip.AddressFamily == AddressFamily.InterNetworkV6 || address.Split('.').Length == 4;
        }

        /// <summary>
        /// Pravidla SQL Serveru pro název nové instance; za každé porušené pravidlo připíše zprávu
        /// </summary>
        public bool IsValidSqlInstanceName(string instanceName, StringBuilder sbResult)
        {
            if (string.IsNullOrWhiteSpace(instanceName))
            {
                sbResult.AppendLine("Název instance SQL Serveru musí být vyplněn.");
                return false;
            }

            int length = sbResult.Length;

            if (instanceName.Length > 16)
            {
                sbResult.AppendLine("Název instance SQL Serveru může mít nejvýše 16 znaků.");
            }

            if (!char.IsLetter(instanceName[0]))
            {
                sbResult.AppendLine("Název instance SQL Serveru musí začínat písmenem.");
            }

            if (!instanceName.Skip(1).All(c => char.IsLetterOrDigit(c) || c == '$' || c == '_'))
            {
                sbResult.AppendLine("Název instance SQL Serveru smí obsahovat jen písmena, číslice, znak $ a podtržítko.");
            }

            if (instanceName.EndsWith("_"))
            {
                sbResult.AppendLine("Název instance SQL Serveru nesmí končit podtržítkem.");
            }

            if (instanceName.IndexOf("DEFAULT", StringComparison.OrdinalIgnoreCase) >= 0 ||
                reservedKeywords.Contains(instanceName.ToUpperInvariant()))
            {
                sbResult.AppendLine("Název instance SQL Serveru nesmí obsahovat slovo Default ani být vyhrazeným slovem SQL.");
            }

            return sbResult.Length == length;
        }

        /// <summary>
        /// Politika hesel SQL Serveru pro účet sa; za každé porušené pravidlo připíše zprávu
        /// </summary>
        public bool IsValidSaPassword(string password, StringBuilder sbResult)
        {
            if (string.IsNullOrEmpty(password))
            {
                sbResult.AppendLine("Heslo uživatele sa musí být vyplněno.");
                return false;
            }

            int length = sbResult.Length;

            if (password.Length < 8 || password.Length > 128)
            {
                sbResult.AppendLine("Heslo uživatele sa musí mít 8 až 128 znaků.");
            }

            // The account name check of the policy is skipped for names shorter than three
            // characters, so "sa" never applies.
            int categories = new Func<char, bool>[]
                {
                    c => c >= 'A' && c <= 'Z',
                    c => c >= 'a' && c <= 'z',
                    c => c >= '0' && c <= '9',
                    c => !char.IsLetterOrDigit(c)
                }
                .Count(category => password.Any(category));

            if (categories < 3)
            {
                sbResult.AppendLine("Heslo uživatele sa musí obsahovat znaky alespoň ze tří skupin: velká písmena, malá písmena, číslice, ostatní znaky.");
            }

            return sbResult.Length == length;
        }

        /// <summary>
        /// Jedna z hodnot AdminUserPasswordPreset
        /// </summary>
        public bool IsValidUserPasswordChoice(string choice)
        {
            return int.TryParse(choice, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                   && Enum.IsDefined(typeof(AdminUserPasswordPreset), value);
        }

        /// <summary>
        /// Nové heslo uživatele esti: alespoň 4 znaky, které lze zakódovat
        /// </summary>
        public bool IsValidUserPassword(string password)
        {
            return password != null && password.Length >= 4 && Cryptography.CanEncodeString(password);
        }

        private static bool isValidAccountName(string accountName)
        {
            // A name made only of periods or spaces is not allowed either.
            return !string.IsNullOrWhiteSpace(accountName) && accountName.Trim('.', ' ').Length > 0
                   && accountName.IndexOfAny(invalidAccountChars) < 0 && !accountName.Any(char.IsControl);
        }

        private static bool isAsciiLetter(char c)
        {
            return (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');
        }
    }
}
