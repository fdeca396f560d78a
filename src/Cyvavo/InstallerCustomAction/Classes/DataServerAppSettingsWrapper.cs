/*
 * Serializable data server settings. Database details are nested as a ConnectionInfo, and the
 * rest, including the allowed IP list, stay plain strings.
 */
using System;

namespace Cyvavo.InstallerCustomAction.Classes {

  [Serializable]
  public class DataServerAppSettingsWrapper {

    public ConnectionInfo ConnectionInfo { get; set; }
    public string ServerPort { get; set; }
    public string ServerHost { get; set; }
    public string CertificateHash { get; set; }
    public string SharedPath { get; set; }
    public string NetworkLogPath { get; set; }
    public string AllowedIps { get; set; }

  }
}
