/*
 * Installer custom actions that check the values entered on setup dialogs for client,
 * application-server, data-server and local installs. Each action builds an MsiSession from the
 * handle, reads Windows Installer properties and runs Validator.Instance checks. Every failed
 * check adds one message line to a StringBuilder, so one pass reports all problems instead of
 * stopping at the first. The outcome is written back as a VALIDATE_* property through
 * Util.BoolToString, failures are logged as LogType.ValidationResult, and the action returns OK.
 * ValidateClientAll instead reads semicolon-separated CustomActionData, sets no property and
 * returns FAIL on invalid input. Any exception is logged as ValidationError and returns FAIL.
 */
using Cyvavo.InstallerCustomAction.Classes;
using Cyvavo.InstallerCustomAction.Enums;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.Helpers;
using System;
using System.Text;

namespace Cyvavo.InstallerCustomAction.CustomActions
{
    /// <summary>
    /// Holds only static entry points. Each one takes the installer handle as a string and returns
    /// a MessageResult cast to int. None of them shares fields or state with another. They are
    /// linked only through the session properties they read and write, for example
    /// VALIDATE_FOLDERS, which four methods set, and SQL_CON_*, which two methods read.
    /// </summary>
    public class ValidationActions
    {
        /// <summary>
        /// Klientská - Kontrola validity vyplněných dat na obrazovce výběru složek
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateClientFolders(String aMsiHandle)
        {
            // Checks the client folder dialog: the install path and the desktop-shortcut checkbox.
            // The session is created before the try block because the catch block logs through it.
            // An exception thrown while constructing it is not caught here and leaves the method.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                // Collects one line per failed check. The input counts as valid only when nothing
                // was appended, so the length test below is the single pass/fail rule for the
                // whole method.
                StringBuilder sbResult = new StringBuilder();

                // APPDIR
                string appFolderCandidate = aSession.GetProperty("APPDIR");
                // The APPDIR value is passed on as read. Whether an empty or missing value fails
                // depends entirely on IsValidFolderPath.
                if (!Validator.Instance.IsValidFolderPath(appFolderCandidate))
                {
                    sbResult.AppendLine("Cesta instalačního adresáře je ve špatném tvaru.");
                }

                // Vytvořit zástupce na ploše
                string createShortcut = aSession.GetProperty("CREATE_DESKTOP_SHORTCUT");
                // Validates the raw checkbox property text. What counts as checked or unchecked is
                // decided by IsValidCheckbox.
                if (!Validator.Instance.IsValidCheckbox(createShortcut))
                {
                    sbResult.AppendLine("Checkbox vytvořit zástupce na ploše je ve špatném tvaru.");
                }

                // Validace
                bool bIsValid = sbResult.Length == 0;

                // The outcome is carried only by this property. It is written on every path that
                // gets past the checks, valid or not, so a value left over from an earlier run is
                // overwritten.
                aSession.SetProperty("VALIDATE_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    // Only failures are logged. The builder text holds every failing check, each
                    // on its own line, in the order the checks ran.
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                // Returns OK even when validation failed, so the install sequence goes on. Callers
                // must read VALIDATE_FOLDERS to learn the outcome.
                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                // Exceptions from reading properties, from the validator or from setting the
                // property end here. The exception message is framed by Chars.Enter on both sides,
                // and the log type is ValidationError instead of ValidationResult.
                Logger.Log(aSession, "Nastala chyba při validaci složky: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                // FAIL is returned only on an exception. If the throw happens before SetProperty,
                // VALIDATE_FOLDERS keeps whatever value it had before.
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Klientská - Kontrola validity vyplněných dat o připojení k aplikačnímu serveru
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateClientConnection(String aMsiHandle)
        {
            // Client connection dialog: the application server address and port are checked
            // independently, so both messages can be reported together.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // APP_SERVER_NAME
                string appServerName = aSession.GetProperty("APP_SERVER_NAME");
                // Only the server name is checked here. The message says the address must be
                // filled in, but the actual rule is whatever IsValidServerName applies.
                if (!Validator.Instance.IsValidServerName(appServerName))
                {
                    sbResult.AppendLine("Adresa aplikačního serveru musí být vyplněna.");
                }

                // APP_SERVER_PORT
                string appServerPort = aSession.GetProperty("APP_SERVER_PORT");
                // The port stays a string from the property. Parsing and range checking both
                // happen inside IsValidPort.
                if (!Validator.Instance.IsValidPort(appServerPort))
                {
                    // The message fills in the current MinPort and MaxPort from the validator, so
                    // its text follows the range the validator uses.
                    sbResult.AppendLine(string.Format("Port aplikačního serveru musí být v rozmezí: {0} - {1}", Validator.Instance.MinPort, Validator.Instance.MaxPort));
                }
                // Validace a uložení
                bool bIsValid = sbResult.Length == 0;

                // This is the same property name that ValidateAppServerConnection and
                // ValidateDataServerConnection write. Whichever of them runs last sets the value.
                aSession.SetProperty("VALIDATE_CONNECTION", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                // As with the folder check, an invalid entry still returns OK. Only
                // VALIDATE_CONNECTION reports the result.
                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                // On an exception VALIDATE_CONNECTION may be left unwritten, and FAIL is returned.
                Logger.Log(aSession, "Nastala chyba při validaci připojení: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Klientská - Sloučená kontrola validity vyplněných dat na obrazovce výběru složek a na obrazovce údajů
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateClientAll(String aMsiHandle)
        {
            // Combined client check that takes every input from CustomActionData instead of live
            // session properties. That covers the folder, the server, the port, the shortcut flag
            // and an update marker.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                // The fields are positional: folder;server;port;shortcut;update. With fewer than
                // five parts, indexing throws IndexOutOfRangeException, which the catch turns into
                // FAIL. A semicolon inside a value such as the folder path shifts every later
                // field by one.
                string[] customActionData = aSession.CustomActionData.Split(';');
                // Each field goes through Util.ConvertValue<string> before validation. What it
                // does with an empty field is up to that helper.
                string appFolderCandidate = Util.ConvertValue<string>(customActionData[0]);
                string appServerName = Util.ConvertValue<string>(customActionData[1]);
                string appServerPort = Util.ConvertValue<string>(customActionData[2]);
                string createShortcut = Util.ConvertValue<string>(customActionData[3]);
                // The fifth field only switches the shortcut check on or off. Its content is never
                // validated.
                string isUpdate = Util.ConvertValue<string>(customActionData[4]);

                // The three checks that follow use the same validator calls and messages as the
                // folder and connection actions. Results from this action and from those actions
                // agree for the same input.
                StringBuilder sbResult = new StringBuilder();

                // APPDIR
                if (!Validator.Instance.IsValidFolderPath(appFolderCandidate))
                {
                    // The wording is the same as in the interactive folder check, so the log reads
                    // the same whichever path found the problem.
                    sbResult.AppendLine("Cesta instalačního adresáře je ve špatném tvaru.");
                }

                // APP_SERVER_NAME
                if (!Validator.Instance.IsValidServerName(appServerName))
                {
                    sbResult.AppendLine("Adresa aplikačního serveru musí být vyplněna.");
                }

                // APP_SERVER_PORT
                if (!Validator.Instance.IsValidPort(appServerPort))
                {
                    sbResult.AppendLine(string.Format("Port aplikačního serveru musí být v rozmezí: {0} - {1}", Validator.Instance.MinPort, Validator.Instance.MaxPort));
                }

                // ISUPDATE - při updatu se toto pole nekontroluje
                if (string.IsNullOrWhiteSpace(isUpdate))
                {
                    // zástupce na ploše
                    if (!Validator.Instance.IsValidCheckbox(createShortcut))
                    {
                        // This check runs only when the update field is null, empty or whitespace.
                        // Any other text, for example "1", skips it, so a malformed shortcut value
                        // is accepted during an update.
                        sbResult.AppendLine("Hodnota vytvoření zástupce musí být ve tvaru 0 nebo 1.");
                    }
                }

                // Validace
                bool bIsValid = sbResult.Length == 0;

                // Failures are logged before returning, so the log holds the reasons even though
                // FAIL carries no detail.
                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                // Unlike every other action in the class, invalid input here returns FAIL directly
                // and no VALIDATE_* property is written. For example, a port outside
                // MinPort..MaxPort gives FAIL plus one logged line.
                return bIsValid ? (int)MessageResult.OK : (int)MessageResult.FAIL;
            }
            catch (Exception ex)
            {
                // Exceptions, including a short CustomActionData, are logged with the same
                // folder-validation wording as ValidateClientFolders.
                Logger.Log(aSession, "Nastala chyba při validaci složky: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Aplikační server - Kontrola validity vyplněných dat na obrazovce výběru složek
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateAppServerFolders(String aMsiHandle)
        {
            // Application-server folder dialog: three paths are checked independently with the
            // same folder-path rule. Those are the install folder, SHARED_FOLDER and
            // STORAGE_FOLDER.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // APPDIR
                string appFolderCandidate = aSession.GetProperty("APPDIR");
                // Every failing path adds its own line. Three bad paths give three lines in one
                // log entry.
                if (!Validator.Instance.IsValidFolderPath(appFolderCandidate))
                {
                    sbResult.AppendLine("Cesta instalačního adresáře je ve špatném tvaru.");
                }

                // The shared folder has to pass the same IsValidFolderPath test as APPDIR. No
                // separate network-path rule is applied here.
                string sharedFolderCandidate = aSession.GetProperty("SHARED_FOLDER");
                if (!Validator.Instance.IsValidFolderPath(sharedFolderCandidate))
                {
                    sbResult.AppendLine("Cesta ke sdílenému uložišti je ve špatném tvaru.");
                }

                // The storage folder is read from STORAGE_FOLDER. Its message calls it the data
                // storage.
                string dataStorage = aSession.GetProperty("STORAGE_FOLDER");
                if (!Validator.Instance.IsValidFolderPath(dataStorage))
                {
                    sbResult.AppendLine("Cesta k datovému uložišti je ve špatném tvaru.");
                }

                // The result is valid only if none of the three paths failed.
                bool bIsValid = sbResult.Length == 0;

                // The property name is the same as in the client, local and data-server folder
                // actions. Only the set of checked paths differs.
                aSession.SetProperty("VALIDATE_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                // OK is returned whatever the outcome, and VALIDATE_FOLDERS tells the caller which
                // it was.
                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                // The catch wording is the plural-folders message, matching this method's three
                // paths.
                Logger.Log(aSession, "Nastala chyba při validaci složek: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Aplikační server - Kontrola validity vyplněných dat na obrazovce síťový log
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateAppServerLogFolder(String aMsiHandle)
        {
            // Checks the single NETWORK_LOG_STORAGE path for the application server's network log
            // dialog.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // NETWORK_LOG_STORAGE
                string netLogFolderCandidate = aSession.GetProperty("NETWORK_LOG_STORAGE");
                // The same folder-path rule as the install folders applies to the log location.
                if (!Validator.Instance.IsValidFolderPath(netLogFolderCandidate))
                {
                    sbResult.AppendLine("Cesta logovacího adresáře je ve špatném tvaru.");
                }

                bool bIsValid = sbResult.Length == 0;

                // VALIDATE_LOG_FOLDERS is also written by ValidateDataServerLogFolder with the
                // same logic.
                aSession.SetProperty("VALIDATE_LOG_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci složek: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Aplikační server - Kontrola validity vyplněných dat na obrazovce připojení
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateAppServerConnection(String aMsiHandle)
        {
            // Application-server connection dialog. It checks the name and port of both servers,
            // then that the two endpoints differ, then the service account. Every check runs, and
            // all failures are logged together.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // APP_SERVER_NAME
                string appServerName = aSession.GetProperty("APP_SERVER_NAME");
                // The application server name must pass IsValidServerName.
                if (!Validator.Instance.IsValidServerName(appServerName))
                {
                    sbResult.AppendLine("Adresa aplikačního serveru musí být vyplněna.");
                }

                // APP_SERVER_PORT
                string appServerPort = aSession.GetProperty("APP_SERVER_PORT");
                // The application server port is checked against the validator's MinPort..MaxPort.
                if (!Validator.Instance.IsValidPort(appServerPort))
                {
                    sbResult.AppendLine(string.Format("Port aplikačního serveru musí být v rozmezí: {0} - {1}", Validator.Instance.MinPort, Validator.Instance.MaxPort));
                }

                // DATA_SERVER_NAME
                string dataServerName = aSession.GetProperty("DATA_SERVER_NAME");
                // The data server name must pass IsValidServerName, just like the application
                // server name.
                if (!Validator.Instance.IsValidServerName(dataServerName))
                {
                    sbResult.AppendLine("Adresa datového serveru musí být vyplněna.");
                }

                // DATA_SERVER_PORT
                string dataServerPort = aSession.GetProperty("DATA_SERVER_PORT");
                // Both ports use the same MinPort..MaxPort range. The message names the data
                // server so the two can be told apart.
                if (!Validator.Instance.IsValidPort(dataServerPort))
                {
                    sbResult.AppendLine(string.Format("Port datového serveru musí být v rozmezí: {0} - {1}", Validator.Instance.MinPort, Validator.Instance.MaxPort));
                }

                // The clash test runs only when the four checks above all passed, so it never adds
                // to other errors. It compares raw strings with ordinal equality. "db01"/"5000"
                // for both servers is reported, but "DB01" vs "db01" or "05000" vs "5000" are
                // treated as different.
                if ((sbResult.Length == 0) && (appServerName == dataServerName) && (appServerPort == dataServerPort))
                {
                    // The message states the rule: the same address with the same port is
                    // rejected, while the same address with different ports is allowed.
                    sbResult.AppendLine("Pokud datový a aplikační server mají stejnou adresu, jejich porty nemohou být totožné.");
                }

                //SERVICE_USER
                string serviceUser = aSession.GetProperty("SERVICE_USER");
                // The service account check runs whatever happened above, so its message can
                // follow the port-clash line.
                if (!Validator.Instance.IsValidWindowsUserName(serviceUser))
                {
                    sbResult.AppendLine("Účet služby je v nesprávném tvaru.");
                }

                // Validace a uložení
                bool bIsValid = sbResult.Length == 0;

                // The property is shared with the client and data-server connection actions.
                aSession.SetProperty("VALIDATE_CONNECTION", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                // On an exception FAIL is returned, and VALIDATE_CONNECTION may keep a stale
                // value.
                Logger.Log(aSession, "Nastala chyba při validaci připojení: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Aplikační server - Kontrola validity vyplněných dat na obrazovce certifikát
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateAppServerCertificate(String aMsiHandle)
        {
            // Certificate dialog for the application server. Only the presence of CERTIFICATE_HASH
            // is checked, through IsValidString; the hash format is not checked here.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // CERTIFICATE_HASH
                string certHash = aSession.GetProperty("CERTIFICATE_HASH");
                // Whatever IsValidString accepts passes. The message says the hash must be filled
                // in.
                if (!Validator.Instance.IsValidString(certHash))
                {
                    sbResult.AppendLine("Hash certifikátu musí být vyplněn.");
                }

                bool bIsValid = sbResult.Length == 0;

                // The same VALIDATE_CERT_HASH property is written by
                // ValidateDataServerCertificate.
                aSession.SetProperty("VALIDATE_CERT_HASH", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci certifikátu: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce výběru složek
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerFolders(String aMsiHandle)
        {
            // Data-server folder dialog: the install folder and SHARED_FOLDER, without
            // STORAGE_FOLDER, unlike the application-server variant.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // APPDIR
                string appFolderCandidate = aSession.GetProperty("APPDIR");
                if (!Validator.Instance.IsValidFolderPath(appFolderCandidate))
                {
                    sbResult.AppendLine("Cesta instalačního adresáře je ve špatném tvaru.");
                }

                // Same shared-folder rule and message as ValidateAppServerFolders.
                string sharedFolderCandidate = aSession.GetProperty("SHARED_FOLDER");
                if (!Validator.Instance.IsValidFolderPath(sharedFolderCandidate))
                {
                    sbResult.AppendLine("Cesta ke sdílenému uložišti je ve špatném tvaru.");
                }

                bool bIsValid = sbResult.Length == 0;

                // Shares VALIDATE_FOLDERS with the other folder actions.
                aSession.SetProperty("VALIDATE_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci složek: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce síťový log
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerLogFolder(String aMsiHandle)
        {
            // Data-server counterpart of ValidateAppServerLogFolder, with identical checks and
            // property.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // NETWORK_LOG_STORAGE
                string netLogFolderCandidate = aSession.GetProperty("NETWORK_LOG_STORAGE");
                if (!Validator.Instance.IsValidFolderPath(netLogFolderCandidate))
                {
                    sbResult.AppendLine("Cesta logovacího adresáře je ve špatném tvaru.");
                }

                bool bIsValid = sbResult.Length == 0;
                // Written whether valid or not, like every other action except ValidateClientAll.
                aSession.SetProperty("VALIDATE_LOG_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci složek: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce připojení
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerConnection(String aMsiHandle)
        {
            // Data-server connection dialog. It checks the server name, port, ALLOWED_ADDRESS and
            // service account. There is no cross-check against an application server port here.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // DATA_SERVER_NAME
                string dataServerName = aSession.GetProperty("DATA_SERVER_NAME");
                if (!Validator.Instance.IsValidServerName(dataServerName))
                {
                    sbResult.AppendLine("Adresa datového serveru musí být vyplněna.");
                }

                // DATA_SERVER_PORT
                string dataServerPort = aSession.GetProperty("DATA_SERVER_PORT");
                // The port message omits the server type, unlike the application-server wording,
                // because only one port is on this dialog.
                if (!Validator.Instance.IsValidPort(dataServerPort))
                {
                    sbResult.AppendLine(string.Format("Port musí být v rozmezí: {0} - {1}", Validator.Instance.MinPort, Validator.Instance.MaxPort));
                }

                // ALLOWED_ADDRESS
                string allowedAddress = aSession.GetProperty("ALLOWED_ADDRESS");
                // ALLOWED_ADDRESS goes through its own validator method. The message says it must
                // be filled in, but the exact rule lives in IsValidAllowedAddress.
                if (!Validator.Instance.IsValidAllowedAddress(allowedAddress))
                {
                    sbResult.AppendLine("Povolená adresa musí být vyplněna.");
                }

                //SERVICE_USER
                string serviceUser = aSession.GetProperty("SERVICE_USER");
                // Same service account rule and message as the application-server connection
                // action.
                if (!Validator.Instance.IsValidWindowsUserName(serviceUser))
                {
                    sbResult.AppendLine("Účet služby je v nesprávném tvaru.");
                }

                // Validace a uložení
                bool bIsValid = sbResult.Length == 0;

                // Shares VALIDATE_CONNECTION with the other connection actions.
                aSession.SetProperty("VALIDATE_CONNECTION", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci připojení: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce připojení, kde je vybrána volba pro instalaci SQL Serveru
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerSqlChoice(String aMsiHandle)
        {
            // Checks only that the SQL install choice is a valid checkbox value. It does not check
            // which option was chosen.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // SQL_INSTALL
                string instSQL = aSession.GetProperty("SQL_INSTALL");
                // Any value IsValidCheckbox accepts passes, whether it means install or not.
                if (!Validator.Instance.IsValidCheckbox(instSQL))
                {
                    sbResult.AppendLine("Volba instalace SQL Serveru je nevalidní.");
                }

                // Validace a uložení
                bool bIsValid = sbResult.Length == 0;

                // VALIDATE_SQL_CHOICE is written only by this action.
                aSession.SetProperty("VALIDATE_SQL_CHOICE", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci volby SQL serveru: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce připojení, kde je vybrána volba pro instalaci NOVÉ instance SQL Serveru
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerSqlNew(String aMsiHandle)
        {
            // New SQL Server instance dialog. It checks the instance name and the SA password,
            // then that the repeated password matches.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // SQL_NEW_INSTANCENAME
                string instanceName = aSession.GetProperty("SQL_NEW_INSTANCENAME");
                // The return value is discarded, and the builder is passed in. This call affects
                // the outcome only through lines it appends to sbResult.
                Validator.Instance.IsValidSqlInstanceName(instanceName, sbResult);

                // SQL_NEW_SAPASS
                string sapassword = aSession.GetProperty("SQL_NEW_SAPASS");
                // As above, only text appended to sbResult counts. A false return with nothing
                // appended would still leave the input valid.
                Validator.Instance.IsValidSaPassword(sapassword, sbResult);

                // repeat_password
                string repeatPassword = aSession.GetProperty("REPEAT_PASS");
                // This is an ordinal, case-sensitive comparison of the raw property strings.
                // "Pass1" and "pass1" differ, and so do null and "". It runs even if the password
                // itself was already rejected.
                if (sapassword != repeatPassword)
                {
                    sbResult.AppendLine("Heslo a opakované heslo nejsou stejné.");
                }

                // Validace a uložení
                bool bIsValid = sbResult.Length == 0;

                // VALIDATE_SQL_NEW reflects the instance name, password and match checks together.
                aSession.SetProperty("VALIDATE_SQL_NEW", Util.BoolToString(bIsValid));
                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci nového SQL Serveru: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }
        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce připojení, kde je vybrána volba pro instalaci EXISTUJÍCÍ instance SQL Serveru
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerSqlExist(String aMsiHandle)
        {
            // Existing SQL Server dialog. It first checks the field values for the runtime
            // connection and for the optional separate installer account. Only if all of those
            // pass does it test live connections through SqlScripts.CheckValidConnection.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // SQL
                string dataServerSQLSpojeni = aSession.GetProperty("SQL_CON_SERVERNAME");
                // The server name for both connection tests comes from SQL_CON_SERVERNAME.
                if (!Validator.Instance.IsValidSqlServerName(dataServerSQLSpojeni))
                {
                    sbResult.AppendLine("SQL Server musí být vyplněn.");
                }

                // Windows-login flag for the runtime connection. A valid checkbox value that
                // converts to true skips the username and password checks.
                string sqlUseWin = aSession.GetProperty("SQL_CON_WINLOGIN");
                bool sqlUseWinBool;
                // A value that fails IsValidCheckbox adds the "authentication not selected" line
                // in the else branch. The credential checks do not run then.
                if (Validator.Instance.IsValidCheckbox(sqlUseWin))
                {
                    // Converted only after IsValidCheckbox passed, so ConvertValue<bool> sees a
                    // value the validator accepted.
                    sqlUseWinBool = Util.ConvertValue<bool>(sqlUseWin);
                    if (!sqlUseWinBool)
                    {
                        // Username
                        string sqlUsername = aSession.GetProperty("SQL_CON_USERNAME");
                        if (!Validator.Instance.IsValidSqlUserId(sqlUsername))
                        {
                            sbResult.AppendLine("Uživatelské jméno připojení není vyplněno.");
                        }

                        // Password
                        string sqlPassword = aSession.GetProperty("SQL_CON_USERPASS");
                        if (!Validator.Instance.IsValidSqlPassword(sqlPassword))
                        {
                            sbResult.AppendLine("Heslo připojení není vyplněno.");
                        }
                    }
                }
                else
                {
                    // Reached when SQL_CON_WINLOGIN is not a valid checkbox value. This error also
                    // blocks the connection tests further down.
                    sbResult.AppendLine("Ověření SQL Serveru není vybráno.");
                }

                //použít jiný účet pro instalaci
                string useOtherSqlAccountInstaller = aSession.GetProperty("SQL_INSTALLER_USE");
                // SQL_INSTALLER_USE decides whether a second, installer-only account is validated
                // and tested. An invalid value adds the message in the else branch.
                if (Validator.Instance.IsValidCheckbox(useOtherSqlAccountInstaller))
                {
                    // When the flag is false, none of the SQL_INSTALLER_* properties are read, and
                    // only the runtime connection is tested later.
                    if (Util.ConvertValue<bool>(useOtherSqlAccountInstaller)) //použít jiný účet pro instalaci chceme, takže otestujeme zadané hodnoty
                    {
                        string sqlInstallerUseWin = aSession.GetProperty("SQL_INSTALLER_WINLOGIN");
                        // An invalid installer Windows-login value stops the credential checks for
                        // the installer account.
                        if (!Validator.Instance.IsValidCheckbox(sqlInstallerUseWin))
                        {
                            sbResult.AppendLine("Ověření SQL Serveru pro instalaci není vybráno.");
                        }
                        // The credentials are checked only when SQL_INSTALLER_WINLOGIN is a valid
                        // checkbox value and is off, as for SQL_CON_WINLOGIN above.
                        else if (!Util.ConvertValue<bool>(sqlInstallerUseWin))
                        {
                            // Username
                            string sqlUsername = aSession.GetProperty("SQL_INSTALLER_USERNAME");
                            if (!Validator.Instance.IsValidSqlUserId(sqlUsername))
                            {
                                sbResult.AppendLine("Uživatelské jméno připojení instalace není vyplněno.");
                            }

                            // Password
                            string sqlPassword = aSession.GetProperty("SQL_INSTALLER_USERPASS");
                            if (!Validator.Instance.IsValidSqlPassword(sqlPassword))
                            {
                                sbResult.AppendLine("Heslo připojení instalace není vyplněno.");
                            }
                        }
                    }
                }
                else
                {
                    // This error also keeps both connection tests from running.
                    sbResult.AppendLine("Použití jiného účtu pro instalaci je nevalidní.");
                }

                //pokud jsme uspesne validovali vstupni data, zkusime se pripojit na instanci...
                if (sbResult.Length == 0)
                {
                    // Reached only when sbResult is empty, so SQL_CON_WINLOGIN already passed
                    // IsValidCheckbox. It is read again from the session instead of reusing
                    // sqlUseWinBool.
                    bool useWin = Util.ConvertValue<bool>(aSession.GetProperty("SQL_CON_WINLOGIN"));
                    SqlConnectionSimpleInfo sqlSpojeni = new SqlConnectionSimpleInfo
                    {
                        ServerName = dataServerSQLSpojeni,
                        IntegratedSecurity = useWin
                    };
                    // With Windows login, no UserID or Password is set, and the connection string
                    // is built from ServerName and IntegratedSecurity only.
                    if (!useWin)
                    {
                        sqlSpojeni.UserID = aSession.GetProperty("SQL_CON_USERNAME");
                        sqlSpojeni.Password = aSession.GetProperty("SQL_CON_USERPASS");
                    }

                    // A failed test adds a line but does not stop the installer-account test
                    // below, so both connection failures can be reported.
                    if (!SqlScripts.CheckValidConnection(sqlSpojeni.CreateSqlConnectionString()))
                    {
                        sbResult.AppendLine("Nepodařilo se navázat spojení s instancí databáze");
                    }

                    // Safe to convert here because the field checks above passed, which includes
                    // IsValidCheckbox on SQL_INSTALLER_USE.
                    if (Util.ConvertValue<bool>(useOtherSqlAccountInstaller)) //pokud jsme zvolili jiný účet pro instalaci, pak vyzkoušíme i spojení na instanci s přihlašovacími účty pro instalaci
                    {
                        // The installer account targets the same server as the runtime connection.
                        // Only the credentials and the login mode differ.
                        bool sqlInstallerUseWin = Util.ConvertValue<bool>(aSession.GetProperty("SQL_INSTALLER_WINLOGIN"));
                        SqlConnectionSimpleInfo sqlSpojeniInstaller = new SqlConnectionSimpleInfo
                        {
                            ServerName = dataServerSQLSpojeni,
                            IntegratedSecurity = sqlInstallerUseWin
                        };
                        if (!sqlInstallerUseWin)
                        {
                            sqlSpojeniInstaller.UserID = aSession.GetProperty("SQL_INSTALLER_USERNAME");
                            sqlSpojeniInstaller.Password = aSession.GetProperty("SQL_INSTALLER_USERPASS");
                        }

                        // This test runs whatever the first connection test returned.
                        if (!SqlScripts.CheckValidConnection(sqlSpojeniInstaller.CreateSqlConnectionString()))
                        {
                            sbResult.AppendLine("Nepodařilo se navázat instalační spojení s instancí databáze");
                        }

                    }
                }

                // Valid only if the field checks and any connection tests that ran all passed.
                bool bIsValid = sbResult.Length == 0;
                // VALIDATE_SQL_EXISTING is written only by this action.
                aSession.SetProperty("VALIDATE_SQL_EXISTING", Util.BoolToString(bIsValid));
                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci existujícího SQL Serveru: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce připojení, kde se řeší heslo uživatele ESTI
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerUserPassword(String aMsiHandle)
        {
            // ESTI password dialog. The choice must be valid. "New" requires a password that
            // passes IsValidUserPassword, and "Current" requires the default admin account to
            // exist, checked through the SQL_CON_* connection settings.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                string passwordChoiceValue = aSession.GetProperty("ESTI_PASSWORD_CHOICE");
                // An invalid choice adds one line and skips both follow-up checks.
                if (!Validator.Instance.IsValidUserPasswordChoice(passwordChoiceValue))
                {
                    sbResult.AppendLine("Nevalidní volba výběru typu změny hesla.");
                }
                else
                {
                    // If a value passes IsValidUserPasswordChoice but is not an integer, neither
                    // branch runs and nothing is appended, so the input counts as valid.
                    if (int.TryParse(passwordChoiceValue, out int passwordChoice))
                    {
                        // Compares against the enum's numeric value, so the property must hold the
                        // number, not the enum name.
                        if (passwordChoice == (int)AdminUserPasswordPreset.New)
                        {
                            string passwordValue = aSession.GetProperty("ESTI_PASSWORD");
                            if (!Validator.Instance.IsValidUserPassword(passwordValue))
                            {
                                // The message names a minimum of four characters, but the rule
                                // actually applied is whatever IsValidUserPassword checks.
                                sbResult.AppendLine("Heslo musí mít alespoň 4 znaky.");
                            }
                        }

                        // Choices other than New and Current append nothing and pass.
                        if (passwordChoice == (int)AdminUserPasswordPreset.Current)
                        {
                            // Reuses the connection properties from the existing-instance dialog.
                            // It depends on those having been filled before this action runs.
                            string dataServerSQLSpojeni = aSession.GetProperty("SQL_CON_SERVERNAME");
                            string useWin = aSession.GetProperty("SQL_CON_WINLOGIN");

                            // SQL_CON_WINLOGIN is converted without a preceding IsValidCheckbox
                            // check here. If ConvertValue throws on the value, the catch returns
                            // FAIL.
                            bool useWinBool = Util.ConvertValue<bool>(useWin);
                            SqlConnectionSimpleInfo sqlSpojeni = new SqlConnectionSimpleInfo
                            {
                                ServerName = dataServerSQLSpojeni,
                                IntegratedSecurity = useWinBool
                            };
                            if (!useWinBool)
                            {
                                sqlSpojeni.UserID = aSession.GetProperty("SQL_CON_USERNAME");
                                sqlSpojeni.Password = aSession.GetProperty("SQL_CON_USERPASS");
                            }

                            // This connects specifically to the cyvavo_master database. If that
                            // database is missing or cannot be reached, the outcome depends on
                            // CheckDefaultAdminAccountExists, and an exception from it ends in the
                            // catch block with FAIL.
                            if (!SqlScripts.CheckDefaultAdminAccountExists(sqlSpojeni.CreateSqlConnectionString("cyvavo_master")))
                            {
                                // A false return adds this message, which refuses "keep current"
                                // because no users exist yet.
                                sbResult.AppendLine("Nelze zvolit volbu 'Ponechat aktuální' jelikož nejsou založeni uživatelé.");
                            }
                        }
                    }
                }

                bool bIsValid = sbResult.Length == 0;
                // VALIDATE_USER_PASSWORD is written only by this action.
                aSession.SetProperty("VALIDATE_USER_PASSWORD", Util.BoolToString(bIsValid));
                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci hesla uživatele 'esti': " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Datový server - Kontrola validity vyplněných dat na obrazovce certifikát
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateDataServerCertificate(String aMsiHandle)
        {
            // Data-server twin of ValidateAppServerCertificate, with the same presence check on
            // CERTIFICATE_HASH.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // CERTIFICATE_HASH
                string certHash = aSession.GetProperty("CERTIFICATE_HASH");
                if (!Validator.Instance.IsValidString(certHash))
                {
                    sbResult.AppendLine("Hash certifikátu musí být vyplněn.");
                }

                bool bIsValid = sbResult.Length == 0;

                // Shares VALIDATE_CERT_HASH with the application-server certificate action.
                aSession.SetProperty("VALIDATE_CERT_HASH", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci certifikátu: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }

        /// <summary>
        /// Lokální instalace - Kontrola validity vyplněných dat na obrazovce výběru složek
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateLocalFolders(String aMsiHandle)
        {
            // Local install folder dialog. Its checks, messages and property are the same as in
            // ValidateClientFolders.
            MsiSession aSession = new MsiSession(aMsiHandle);
            try
            {
                StringBuilder sbResult = new StringBuilder();

                // APPDIR
                string appFolderCandidate = aSession.GetProperty("APPDIR");
                if (!Validator.Instance.IsValidFolderPath(appFolderCandidate))
                {
                    sbResult.AppendLine("Cesta instalačního adresáře je ve špatném tvaru.");
                }

                // Vytvořit zástupce na ploše
                string createShortcut = aSession.GetProperty("CREATE_DESKTOP_SHORTCUT");
                if (!Validator.Instance.IsValidCheckbox(createShortcut))
                {
                    sbResult.AppendLine("Checkbox vytvořit zástupce na ploše je ve špatném tvaru.");
                }

                // Validace
                bool bIsValid = sbResult.Length == 0;

                // Shares VALIDATE_FOLDERS with the other folder actions, and like them returns OK
                // for invalid input.
                aSession.SetProperty("VALIDATE_FOLDERS", Util.BoolToString(bIsValid));

                if (!bIsValid)
                {
                    Logger.Log(aSession, sbResult.ToString(), LogType.ValidationResult);
                }

                return (int)MessageResult.OK;
            }
            catch (Exception ex)
            {
                Logger.Log(aSession, "Nastala chyba při validaci složky: " + Chars.Enter + ex.Message + Chars.Enter, LogType.ValidationError);
                return (int)MessageResult.FAIL;
            }
        }


    }
}
