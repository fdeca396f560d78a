// Stand-in for WMI (the framework's System.Management), which Mono does not implement. It answers
// only "SELECT * FROM Win32_Service WHERE Name = '...'" from the registry key
// HKLM\SYSTEM\CurrentControlSet\Services\<Name>, where Windows keeps a service's configuration:
// StartName is the key's ObjectName value, State is "Running" while a process runs whose command
// line holds the key's ImagePath, else "Stopped". No key, no result.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex serviceQuery = new Regex(
            @"^\s*SELECT\s+\*\s+FROM\s+Win32_Service\s+WHERE\s+Name\s*=\s*'((?:[^'\\]|\\.)*)'\s*$",
            RegexOptions.IgnoreCase);

        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match match = serviceQuery.Match(queryString);
            if (!match.Success)
            {
                // Any other query throws NotSupportedException here, while System.Management runs
                // any WQL query.
                throw new NotSupportedException("Only SELECT * FROM Win32_Service WHERE Name = '...' is answered: " + queryString);
            }

            // WQL escapes a backslash or a quote inside the literal with a backslash.
            string name = Regex.Replace(match.Groups[1].Value, @"\\(.)", "$1");
            List<ManagementBaseObject> services = new List<ManagementBaseObject>();

            using (RegistryKey key = name.Length == 0 || name.Contains("\\")
                       ? null
                       : Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name))
            {
                if (key != null)
                {
                    string imagePath = key.GetValue("ImagePath") as string;
                    // Only StartName and State exist on the result, unlike a real Win32_Service
                    // object, which carries many more properties.
                    services.Add(new ManagementBaseObject(new Dictionary<string, object>
                    {
                        { "StartName", key.GetValue("ObjectName") as string },
                        { "State", !string.IsNullOrEmpty(imagePath) && isRunning(imagePath) ? "Running" : "Stopped" }
                    }));
                }
            }

            return new ManagementObjectCollection(services);
        }

        public void Dispose()
        {
        }

        private static bool isRunning(string imagePath)
        {
            foreach (string process in Directory.GetDirectories("/proc").Where(path => Path.GetFileName(path).All(char.IsDigit)))
            {
                try
                {
                    string commandLine = File.ReadAllText(Path.Combine(process, "cmdline")).Replace('\0', ' ');
                    if (commandLine.Contains(imagePath))
                    {
                        return true;
                    }
                }
                catch (IOException)
                {
                    // The process ended while the list was read.
                }
            }

            return false;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects.GetEnumerator());
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private List<ManagementBaseObject>.Enumerator enumerator;

            internal ManagementObjectEnumerator(List<ManagementBaseObject>.Enumerator enumerator)
            {
                this.enumerator = enumerator;
            }

            public ManagementBaseObject Current => enumerator.Current;

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return enumerator.MoveNext();
            }

            public void Reset()
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, unlike
        /// System.Management, which throws ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }
}
