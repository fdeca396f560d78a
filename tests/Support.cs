using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cyvavo.InstallerCustomAction.GeneratedByAdvanceInstaller;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the snapshot folder and the SQL Server stand-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cyvavo.InstallerCustomAction.Tests
{
    /// <summary>
    /// The installer's part for one test: a session handle of its own with the given properties,
    /// and the messages that the msi.dll stand-in wrote for that handle.
    /// </summary>
    internal sealed class Installer
    {
        private static int lastHandle = 100;
        private static readonly string messageLog;

        static Installer()
        {
            messageLog = Environment.GetEnvironmentVariable("MSI_LOG");
            if (string.IsNullOrEmpty(messageLog))
            {
                messageLog = Path.Combine(Path.GetTempPath(), $"cyvavo-msi-{Guid.NewGuid():N}.log");
                Environment.SetEnvironmentVariable("MSI_LOG", messageLog);
            }
        }

        public Installer(params string[] properties)
        {
            Handle = Interlocked.Increment(ref lastHandle).ToString();
            Session = new MsiSession(Handle);
            foreach (string property in properties)
            {
                int separator = property.IndexOf('=');
                Session.SetProperty(property.Substring(0, separator), property.Substring(separator + 1));
            }
        }

        public string Handle { get; }

        public MsiSession Session { get; }

        public string this[string property] => Session.GetProperty(property);

        public int Run(Func<string, int> action)
        {
            return action(Handle);
        }

        /// <summary>
        /// Texts of this session's messages of the given type (ERROR, INFO, ACTIONDATA)
        /// </summary>
        public string[] Messages(string type)
        {
            string log = File.Exists(messageLog) ? File.ReadAllText(messageLog) : string.Empty;
            return Regex.Matches(log, @"^MSI (\d+) (\w+): (.*?)(?=^MSI \d+ \w+: |\z)", RegexOptions.Multiline | RegexOptions.Singleline)
                .Cast<Match>()
                .Where(m => m.Groups[1].Value == Handle && m.Groups[2].Value == type)
                // The stand-in ends each message with a line break of its own.
                .Select(m => m.Groups[3].Value.Substring(0, m.Groups[3].Value.Length - 1))
                .ToArray();
        }
    }

    /// <summary>
    /// A key under HKLM that is removed again with everything below it
    /// </summary>
    internal sealed class TestKey : IDisposable
    {
        private readonly string path;

        public TestKey(string path)
        {
            this.path = path;
            Key = Registry.LocalMachine.CreateSubKey(path);
        }

        public RegistryKey Key { get; }

        public void Dispose()
        {
            Key.Dispose();
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }

    /// <summary>
    /// A new folder under the temporary folder, removed again
    /// </summary>
    internal sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cyvavo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string Write(string relativePath, string content)
        {
            string file = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
            return file;
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
