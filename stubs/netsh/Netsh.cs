// Stand-in for Windows' netsh. It answers only "netsh http show sslcert ipport=IP:PORT", from the
// registry key where HTTP.sys keeps that binding
// (HKLM\SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo\IP:PORT, binary value
// SslCertHash), in netsh's own output layout. Without such a binding it writes a message to
// standard error and exits with 1.
using System;
using Microsoft.Win32;

public static class Netsh
{
    public static int Main(string[] args)
    {
        const string ipPortArgument = "ipport=";
        if (args.Length != 4 || !isWord(args[0], "http") || !isWord(args[1], "show") || !isWord(args[2], "sslcert")
            || !args[3].StartsWith(ipPortArgument, StringComparison.OrdinalIgnoreCase))
        {
            Console.Error.WriteLine("Only 'netsh http show sslcert ipport=IP:PORT' is answered here.");
            return 1;
        }

        string ipPort = args[3].Substring(ipPortArgument.Length);
        using (RegistryKey binding = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo\" + ipPort))
        {
            if (!(binding?.GetValue("SslCertHash") is byte[] hash))
            {
                Console.Error.WriteLine("SSL Certificate query failed, Error: 2");
                Console.Error.WriteLine("The system cannot find the file specified.");
                return 1;
            }

            Console.WriteLine();
            Console.WriteLine("SSL Certificate bindings:");
            Console.WriteLine("-------------------------");
            Console.WriteLine();
            Console.WriteLine("    IP:port                      : " + ipPort);
            Console.WriteLine("    Certificate Hash             : " + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant());
            Console.WriteLine();
            return 0;
        }
    }

    private static bool isWord(string argument, string word)
    {
        return string.Equals(argument, word, StringComparison.OrdinalIgnoreCase);
    }
}
