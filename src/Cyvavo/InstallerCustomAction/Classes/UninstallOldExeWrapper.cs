/*
 * Groups an upgrade code with its uninstall command and registry key.
 */
namespace Cyvavo.InstallerCustomAction.Classes {

  public class UninstallOldExeWrapper {
    public string UpgradeCode { get; set; }
    public string UninstallCommand { get; set; }
    public string UninstallRegistryKey { get; set; }
  }
}
