using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller
{
    /// <summary>
    /// Instalační session Windows Installeru nad msi.dll: čtení a zápis vlastností a zprávy do logu
    /// </summary>
    public class MsiSession
    {
        /// <summary>
        /// Typy zpráv pro MsiProcessMessage, hodnoty INSTALLMESSAGE Windows Installeru
        /// </summary>
        public enum InstallMessage
        {
            ERROR = 0x01000000,
            INFO = 0x04000000,
            ACTIONDATA = 0x09000000
        }

        private const uint ErrorSuccess = 0;
        private const uint ErrorMoreData = 234;

        private readonly uint msiHandle;

        public MsiSession(string aMsiHandle)
        {
            msiHandle = uint.Parse(aMsiHandle);
        }

        /// <summary>
        /// Data odložené akce (vlastnost CustomActionData)
        /// </summary>
        public string CustomActionData => GetProperty("CustomActionData");

        public string GetProperty(string name)
        {
            StringBuilder value = new StringBuilder(256);
            uint length = (uint)value.Capacity;
            uint result = MsiGetProperty(msiHandle, name, value, ref length);

            // The length returned with ERROR_MORE_DATA leaves out the terminating null.
            if (result == ErrorMoreData)
            {
                length++;
                value = new StringBuilder((int)length);
                result = MsiGetProperty(msiHandle, name, value, ref length);
            }

            if (result != ErrorSuccess)
            {
                throw new Win32Exception((int)result);
            }

            return value.ToString();
        }

        public void SetProperty(string name, string value)
        {
            uint result = MsiSetProperty(msiHandle, name, value);
            if (result != ErrorSuccess)
            {
                throw new Win32Exception((int)result);
            }
        }

        /// <summary>
        /// Zapíše zprávu do logu instalace. Text jde do pole 1 se šablonou "[1]", aby se hranaté
        /// závorky ve zprávě nevykládaly jako odkazy na vlastnosti.
        /// </summary>
        public void Log(string message, InstallMessage type)
        {
            uint record = MsiCreateRecord(1);
            try
            {
                MsiRecordSetString(record, 0, "[1]");
                MsiRecordSetString(record, 1, message);
                MsiProcessMessage(msiHandle, (int)type, record);
            }
            finally
            {
                MsiCloseHandle(record);
            }
        }

        /// <summary>
        /// Okno instalátoru (hlavní okno běžícího msiexec), IntPtr.Zero pokud žádné není
        /// </summary>
        public IntPtr GetMsiWindowHandle()
        {
            foreach (Process process in Process.GetProcessesByName("msiexec"))
            {
                using (process)
                {
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        return process.MainWindowHandle;
                    }
                }
            }

            return IntPtr.Zero;
        }

        [DllImport("msi", EntryPoint = "MsiGetPropertyW", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProperty(uint hInstall, string szName, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi", EntryPoint = "MsiSetPropertyW", CharSet = CharSet.Unicode)]
        private static extern uint MsiSetProperty(uint hInstall, string szName, string szValue);

        [DllImport("msi", EntryPoint = "MsiCreateRecord")]
        private static extern uint MsiCreateRecord(uint cParams);

        [DllImport("msi", EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordSetString(uint hRecord, uint iField, string szValue);

        [DllImport("msi", EntryPoint = "MsiProcessMessage")]
        private static extern int MsiProcessMessage(uint hInstall, int eMessageType, uint hRecord);

        [DllImport("msi", EntryPoint = "MsiCloseHandle")]
        private static extern uint MsiCloseHandle(uint hAny);
    }
}
