using System;
using System.Linq;
using System.Reflection;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Cyvavo.InstallerCustomAction.PropertyFolder;

namespace Cyvavo.InstallerCustomAction.Example
{
    /// <summary>
    /// Example host: does the installer's part for one custom action. It sets the given properties
    /// on a session handle, calls the entry point with that handle, and prints the return code and
    /// every property named in PropertyName that has a value.
    /// </summary>
    public static class Program
    {
        private const string SessionHandle = "1";

        public static int Main(string[] args)
        {
            string[] entryPoint = args.Length > 0 ? args[0].Split('.') : new string[0];
            MethodInfo action = entryPoint.Length == 2
                ? typeof(MsiSession).Assembly
                    .GetType("Cyvavo.InstallerCustomAction.CustomActions." + entryPoint[0])
                    ?.GetMethod(entryPoint[1], new[] { typeof(string) })
                : null;

            if (action == null || args.Skip(1).Any(pair => pair.IndexOf('=') <= 0))
            {
                Console.Error.WriteLine("usage: example Class.Method [NAME=VALUE ...]   (CustomActionData=... for a deferred action)");
                return 2;
            }

            MsiSession session = new MsiSession(SessionHandle);
            foreach (string pair in args.Skip(1))
            {
                int separator = pair.IndexOf('=');
                session.SetProperty(pair.Substring(0, separator), pair.Substring(separator + 1));
            }

            int result = (int)action.Invoke(null, new object[] { SessionHandle });

            Console.WriteLine($"return code: {result}");
            foreach (FieldInfo field in typeof(PropertyName).GetFields())
            {
                string name = (string)field.GetValue(null);
                string value = session.GetProperty(name);
                if (value.Length > 0)
                {
                    Console.WriteLine($"{name}={value}");
                }
            }

            return result;
        }
    }
}
