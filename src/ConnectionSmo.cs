/*
 * Runs SQL text through SQL Server Management Objects. The constructor wraps one connection string
 * in a Server, whose connection context executes each statement. Failures come back as false, with
 * the exception message in LastOperationResult.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Data.SqlClient;

namespace SqlAnalyzer
{
    public class ConnectionSmo
    {
        SqlConnection Cnn;
        Server server;
        string DBName;
        String lastOperationResult;
        public ConnectionSmo(string ConnectionString)
        {
            Cnn = new SqlConnection(ConnectionString);
            server = new Server(new ServerConnection(Cnn));
            // Starts empty so it can be read before any failure without a null check.
            this.LastOperationResult = string.Empty;
        }

        public String LastOperationResult
        {
            get { return lastOperationResult; }
            set { lastOperationResult = value; }
        }

        public bool Execute(string q)
        {
            try
            {
                // ServerConnection's ExecuteNonQuery accepts scripts split into batches by GO
                // lines, which a plain SqlCommand rejects.
                server.ConnectionContext.ExecuteNonQuery(q);
                return true;
            }
            catch (Exception ex)
            {
                this.LastOperationResult = ex.Message;
                return false;
            }

        }
    }
}
