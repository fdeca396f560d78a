using System;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.Enums;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    /// <summary>
    /// Writes a message to the MSI log with a prefix chosen by the LogType.
    /// </summary>
    public class Logger
    {
        public const string CustomActionErrorMessage = "[CUSTOM ACTION ERROR]:";
        public const string SqlInfoErrorMessage = "[SQL INFO ERROR]:";
        public const string SqlFatalErrorMessage = "[SQL FATAL ERROR]:";
        public const string ValidationErrorMessage = "[VALIDATION ERROR]:";
        public const string ValidationResultMessage = "[VALIDATION RESULT]:";
        public const string IncorrectPropertyPassingMessage = "[INCORRECT PROPERTY PASSING]:";
        public const string CustomActionDataMessage = "Akce: ";


        //InstallMessage.VALIDATELOG
        //Log messages written by events of type VALIDATE Writes data into the log file irrespective of the verbose level. According to the message format this is a valid log message.

        //InstallMessage.ACTIONSTART
        //Log messages written by events of type ACTIONSTART and custom actions. Writes data into the log file irrespective of the verbose level. This type of log message is identified only by the internal MSI engine

        //InstallMessage.ACTIONDATA
        //Log messages written by standard actions, events and custom actions; used also for status messages (HEX value 0x08000000) Writes data into the log at INSTALLLOGMODE_VERBOSE verbose level.According to the message format this is a valid log message and is identified by the MSI engine.

        //InstallMessage.INFO
        //Log messages written by the MSI engine for Out Of Disk Space, File In Use, Error or Warningtype messages; always written by the MSI engine in the log file when reporting a custom action error(NOTE: This message type cannot be used by custom actions to write messages into the log file)
        public static void Log(MsiSession session, string message, LogType type)
        {
            // Every type except IncorrectPropertyValue is also echoed as ACTIONDATA with the
            // "Akce: " prefix, so such messages appear twice in a verbose log.
            if (type != LogType.IncorrectPropertyValue)
                session.Log($"{CustomActionDataMessage} {message}", MsiSession.InstallMessage.ACTIONDATA);

            switch (type)
            {
                case LogType.CustomActionError:
                    session.Log($"{CustomActionErrorMessage} {message}", MsiSession.InstallMessage.INFO);
                    break;
                case LogType.SqlInfoError:
                    session.Log($"{SqlInfoErrorMessage} {message}", MsiSession.InstallMessage.INFO);
                    break;
                case LogType.SqlFatalError:
                    // SqlFatalError, ValidationError and ValidationResult go out as ERROR; the
                    // other types go out as INFO.
                    session.Log($"{SqlFatalErrorMessage} {message}", MsiSession.InstallMessage.ERROR);
                    break;
                case LogType.ValidationError:
                    session.Log($"{ValidationErrorMessage} {message}", MsiSession.InstallMessage.ERROR);
                    break;
                case LogType.ValidationResult:
                    // ValidationResult is passed on exactly as given, with no prefix.
                    session.Log($"{message}", MsiSession.InstallMessage.ERROR);
                    break;
                case LogType.IncorrectPropertyValue:
                    session.Log($"{IncorrectPropertyPassingMessage} {message}", MsiSession.InstallMessage.INFO);
                    break;
                default:
                    // A LogType added without a case here throws, after the ACTIONDATA line has
                    // already been written.
                    throw new NotImplementedException();
            }
        }
    }
}
