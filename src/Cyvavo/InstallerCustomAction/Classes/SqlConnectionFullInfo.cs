/*
 * Adds the service account and an admin password choice to the basic SQL connection data, and both
 * properties rewrite values as they pass through.
 */
using Cyvavo.InstallerCustomAction.Enums;

namespace Cyvavo.InstallerCustomAction.Classes {
  public class SqlConnectionFullInfo : SqlConnectionSimpleInfo {

    private string serviceUser;

    public string ServiceUser {
      get => serviceUser;
      set {
        var userName = value;

        // Case-sensitive exact match: only "LocalSystem" is replaced by NT AUTHORITY\SYSTEM, and
        // any other value, null included, is stored as given.
        if (value == "LocalSystem") {
          userName = @"NT AUTHORITY\SYSTEM";
        }
        serviceUser = userName;
      }
    }
    public AdminUserPasswordPreset AdminUserPasswordChoice { get; set; }

    public string UserPassword {
      get {
        // The stored password is returned only for New. Current yields an empty string, and
        // Default or any other value yields a fixed built-in password.
        switch (AdminUserPasswordChoice) {
          case AdminUserPasswordPreset.Current: return string.Empty;
          case AdminUserPasswordPreset.New: return userPassword;
          case AdminUserPasswordPreset.Default:
          default: return "esti";
        }
      }
      set => userPassword = value;
    }

    private string userPassword = string.Empty;

  }
}
