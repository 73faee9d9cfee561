// Stand-in for SMO: ServerConnection runs a script batch by batch on its SqlConnection.
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Common;

namespace Microsoft.SqlServer.Management.Common
{
    public class ServerConnection
    {
        SqlConnection connection;

        public ServerConnection(SqlConnection connection)
        {
            this.connection = connection;
        }

        public void ExecuteNonQuery(string script)
        {
            if (connection.State == ConnectionState.Closed)
                connection.Open();
            // A failing batch throws its SqlException straight out here, whereas SMO wraps it in
            // an ExecutionFailureException.
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim() != "")
                    new SqlCommand(batch, connection).ExecuteNonQuery();
        }
    }
}

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        public Server(ServerConnection connectionContext)
        {
            ConnectionContext = connectionContext;
        }

        public ServerConnection ConnectionContext { get; private set; }
    }
}
