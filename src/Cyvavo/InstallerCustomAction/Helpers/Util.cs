using Cyvavo.InstallerCustomAction.Classes;
using System;
using System.Data.Sql;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    /// <summary>
    /// Pomocné funkce
    /// </summary>
    public class Util
    {
        #region Data source

        /// <summary>
        /// Z předaného connection stringu získá informace o připojení k MS SQL serveru (název instance serveru, jméno databáze, zda se používá windows autentizace, jméno a heslo uživatele)
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <example>
        /// return GetConnectionInfo("Data Source=SERVER01\\STANDARD;Initial Catalog=Database;Integrated Security=False;User ID=user;Password=password");
        /// </example>
        /// <returns>Informace o připojení</returns>
        public static ConnectionInfo GetConnectionInfo(string connectionString)
        {
            // Values are not unquoted, so a quoted value containing ';' is split apart and breaks
            // the count check.
            string[] fields = connectionString.Split(';');

            bool integratedSecurity = false;
            string dataSource = string.Empty;
            string initialCatalog = string.Empty;
            string password = string.Empty;
            string userId = string.Empty;

            foreach (string field in fields)
            {
                // Empty pieces come from a trailing or doubled ';' and are skipped rather than
                // failing the count check.
                if (string.IsNullOrWhiteSpace(field))
                {
                    continue;
                }

                // Split at the first '=' only, so a value that itself contains '=' (such as a
                // password) stays whole in the second item; a field with no '=' at all is rejected
                // below.
                string[] items = field.Split(new[] { '=' }, 2);

                if (items.Length != 2)
                {
                    throw new ArgumentException("Chybný počet argumentů");
                }

                string key = items[0].Trim();
                string value = items[1].Trim();
                // Keys match case-insensitively after trimming; unknown keys are ignored, and a
                // repeated key keeps its last value. Keys missing from the string leave their
                // value as an empty string, with integrated security false.
                switch (key.ToLowerInvariant())
                {
                    case "data source":
                        dataSource = value;
                        break;
                    case "initial catalog":
                        initialCatalog = value;
                        break;
                    case "integrated security":
                        // SQL Server also takes "SSPI", "yes" and "no" in any case; any other
                        // value than "true" or "false" throws FormatException here.
                        string lowerValue = value.ToLowerInvariant();
                        integratedSecurity = lowerValue == "sspi" || lowerValue == "yes" || (lowerValue != "no" && bool.Parse(value));
                        break;
                    case "user id":
                        userId = value;
                        break;
                    case "password":
                        password = value;
                        break;
                }
            }

            return new ConnectionInfo(dataSource, initialCatalog, integratedSecurity, userId, password, connectionString);
        }

        #endregion Data source

        #region TypeConverter

        /// <summary>
        /// Převede vstupní parametr na danou hodnotu
        /// </summary>
        /// <typeparam name="T">Cílový typ</typeparam>
        /// <param name="inputValue">Vstupní parametr</param>
        /// <example>
        /// int input = ConvertValue<int>("1");
        /// bool input = ConvertValue<bool>("true") nebo ConvertValue<bool>("1");
        /// </example>
        /// <returns>Výstupní parametr</returns>
        public static T ConvertValue<T>(string inputValue)
        {
            TypeCode nType = Type.GetTypeCode(typeof(T));
            switch (nType)
            {
                case TypeCode.Int32:
                    // int.TryParse uses the current culture, and out-of-range input such as
                    // "3000000000" fails and throws.
                    if (!int.TryParse(inputValue, out int intValue))
                    {
                        throw new InvalidCastException($"Unable to convert {inputValue} to {typeof(T)}");
                    }

                    return (T)(object)intValue;
                case TypeCode.Boolean:
                    // "0" and "1" are checked before bool.TryParse because TryParse accepts only
                    // "true"/"false", so flag values like "1" would otherwise fail.
                    if (inputValue == "0")
                    {
                        return (T)(object)false;
                    }
                    if (inputValue == "1")
                    {
                        return (T)(object)true;
                    }

                    if (!bool.TryParse(inputValue, out bool boolValue))
                    {
                        throw new InvalidCastException($"Unable to convert {inputValue} to {typeof(T)}");
                    }

                    return (T)(object)boolValue;

                case TypeCode.String:
                    return (T)(object)inputValue;
                default:
                    // Only int, bool and string are handled; any other T, including long or
                    // nullable types, throws.
                    throw new NotSupportedException($"Conversion to {typeof(T)} is not supported");
            }
        }

        /// <summary>
        /// Převede boolean hodnotu na string
        /// </summary>

        public static string BoolToString(bool value)
        {
            if (value == false)
            {
                return "0";
            }
            else
            {
                return "1";
            }
        }

        /// <summary>
        /// Převede sqlInstance na správný název (s přidáním názvu počítače, např. <b>SERVER01\</b>)
        /// </summary>

        public static string GetNewInstanceDataSource(string sqlInstanceName)
        {
            // A name without a backslash is treated as a local instance, so "STANDARD" on a
            // computer named SERVER01 becomes "SERVER01\STANDARD"; a name that already has a
            // server part is returned unchanged.
            if (!sqlInstanceName.Contains("\\"))
            {
                return Environment.MachineName + "\\" + sqlInstanceName;
            }
            else
            {
                return sqlInstanceName;
            }
        }
        #endregion
    }
}
