/*
 * Default text for installer settings, with the two ports and the delay stored as strings.
 */
namespace Cyvavo.InstallerCustomAction.PropertyFolder
{
    public class DefaultValues
    {
        public const string NetworkAppServerName = "";
        public const string LocalServerName = "localhost";
        public const string AppServerPort = "8765";
        public const string DataServerPort = "8766";
        public const string HeartbeatNotificationDelay = "60";
        public const string ClientLanguage = "cs-CZ";
        public const string Vendor = "";
        /// <summary>
        /// Static and writable, unlike the const defaults, so its value can change at run time.
        /// </summary>
        public static string NetworkLogStorage = $"C:\\ProgramData\\DRALARA\\_logs\\_NIS_network\\"; 

        
    }
}
