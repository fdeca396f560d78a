/*
 * Plain serializable bag of application server settings: ports, hosts, session timing, LDAP,
 * licence, certificate and paths. Every value is kept as a string, so nothing is parsed or
 * validated here.
 */
using System;

namespace Cyvavo.InstallerCustomAction.Classes {

  [Serializable]
  public class AppServerAppSettingsWrapper {

    public string AppServerPort { get; set; }
    public string AppServerHost { get; set; }
    public string DataServerPort { get; set; }
    public string DataServerHost { get; set; }
    public string SessionTimeout { get; set; }
    public string SessionDelay { get; set; }
    public string Ldap { get; set; }
    public string LicenseType { get; set; }
    public string CertificateHash { get; set; }
    public string SharedPath { get; set; }
    public string StoragePath { get; set; }
    public string NetworkLogPath { get; set; }

  }
}
