/*
 * Immutable, serializable snapshot of a database connection. Every property is get-only and set
 * once by the constructor, and the finished connection string is kept next to the parts it was
 * built from.
 */
using System;

namespace Cyvavo.InstallerCustomAction.Classes {

  [Serializable]
  public class ConnectionInfo {

    public string DataSource { get; }
    public string DatabaseName { get; }
    public bool WindowsAuthorization { get; }
    public string UserID { get; }
    public string Password { get; }
    public string ConnectionString { get; }

    /// <summary>
    /// Arguments are stored unchanged, nulls included.
    /// </summary>
    public ConnectionInfo(
      string dataSource, 
      string databaseName, 
      bool windowsAuthorization, 
      string userID, 
      string password, 
      string connectionString) {

      DataSource = dataSource;
      DatabaseName = databaseName;
      WindowsAuthorization = windowsAuthorization;
      UserID = userID;
      Password = password;
      ConnectionString = connectionString;
    }
  }
}
