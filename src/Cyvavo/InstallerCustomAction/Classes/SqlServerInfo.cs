namespace Cyvavo.InstallerCustomAction.Classes {

  public class SqlServerInfo {

    /// <summary>
    /// Název serveru/instance. Název instanec na serveru. Pro defaultní instanci MSSQLSERVER, pokud na stroji není prázdné
    /// </summary>
    public string InstanceName { get; set; }

    /// <summary>
    /// Spuštěn?
    /// </summary>
    public bool IsRunning { get; set; }

    /// <summary>
    /// Pouze host SQL serveru
    /// </summary>
    public string HostName { get; set; }

    /// <summary>
    /// Podle MS, název a připadně Instance
    /// </summary>
    public string FullName {
      // A default instance gives the bare host. For example, "mssqlserver" in any case, or an
      // empty name, gives "HOST", while "INST" gives "HOST\INST".
      get => InstanceName?.ToUpper() == "MSSQLSERVER" || string.IsNullOrEmpty(InstanceName)
              ? HostName
              : HostName + @"\" + InstanceName;
    }


    public override string ToString() {
      // A stopped server gets the suffix " (vypnutý)", and a running one shows FullName alone.
      var statusText = IsRunning ? string.Empty : " (vypnutý)";

      return FullName + statusText;
    }

  }

}
