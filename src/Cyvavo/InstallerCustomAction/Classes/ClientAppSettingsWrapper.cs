/*
 * Serializable string settings for the client: how to reach the application server, plus
 * notification, language and vendor values.
 */
using System;

namespace Cyvavo.InstallerCustomAction.Classes {

  [Serializable]
  public class ClientAppSettingsWrapper {

    public string AppServerPort { get; set; }
    public string AppServerHost { get; set; }
    public string HeartbeatNotification { get; set; }
    public string Language { get; set; }
    public string Vendor { get; set; }

  }
}
