/*
 * Exposes the platform line break (CR LF on Windows) as Enter.
 */
using System;

namespace Cyvavo.InstallerCustomAction.Classes {
  public class Chars {
    public static string Enter => Environment.NewLine;
  }
}
