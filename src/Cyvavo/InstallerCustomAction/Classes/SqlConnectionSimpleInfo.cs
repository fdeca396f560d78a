/*
 * Holds the server and login details and turns them into a connection string through
 * SqlConnectionStringBuilder, optionally bound to one database. CreateConnectionInfo packages the
 * parts and that string into a ConnectionInfo.
 */
using System.Data.SqlClient;

namespace Cyvavo.InstallerCustomAction.Classes {

  public class SqlConnectionSimpleInfo {

    public string ServerName { get; set; } = string.Empty;
    public bool IntegratedSecurity { get; set; }
    public string UserID { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public string CreateSqlConnectionString() {
      return CreateSqlConnectionString(null);
    }

    public string CreateSqlConnectionString(string initialCatalog) {
      var builder = new SqlConnectionStringBuilder {
        DataSource = ServerName,
      };

      // A null or empty catalog leaves Initial Catalog out, so SQL Server falls back to the
      // login's default database.
      if (!string.IsNullOrEmpty(initialCatalog)) {
        builder.InitialCatalog = initialCatalog;
      }

      // Integrated security ignores UserID and Password. For example, server "srv" with catalog
      // "Db" gives Data Source=srv;Initial Catalog=Db;Integrated Security=True.
      if (IntegratedSecurity) {
        builder.IntegratedSecurity = true;
      } else {
        builder.UserID = UserID;
        builder.Password = Password;
      }

      return builder.ToString();
    }

    public ConnectionInfo CreateConnectionInfo(string databaseName) {

      return new ConnectionInfo(ServerName, databaseName, IntegratedSecurity, UserID, Password, CreateSqlConnectionString(databaseName));

    }
  }
}
