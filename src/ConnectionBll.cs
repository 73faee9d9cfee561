/*
 * Wraps SQL Server access by running statements and reading tables over one stored connection,
 * testing connection strings, listing databases and locally registered instances, and checking or
 * starting the SQL Server Windows service. Every public method catches its own exceptions, stores
 * the message in LastOperationResult and signals failure through false, null or nothing. Callers
 * must therefore read that property after a failed call. Execuite and ExecuiteTable use the
 * connection set by the string constructor or by the latest TestConnection call, while the other
 * methods build their own connections, services or registry keys.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Data;
using System.ServiceProcess;

namespace SqlAnalyzer
{
    public class ConnectionBll
    {
        /// <summary>
        /// Shared by Execuite and ExecuiteTable; stays null after the parameterless constructor
        /// until TestConnection assigns it.
        /// </summary>
        SqlConnection Cnn;
        SqlCommand cmd;
        /// <summary>
        /// Holds the message of the most recent caught exception; successful calls leave it
        /// unchanged rather than clearing it.
        /// </summary>
        string lastOperationResult;

        public string LastOperationResult
        {
            get { return lastOperationResult; }
            set { lastOperationResult = value; }
        }
        public ConnectionBll(string strCnn)
        {
            Cnn = new SqlConnection(strCnn);
        }

        public ConnectionBll()
        {

        }
        /// <summary>
        /// تست اتصال به بانک اطلاعاتی
        /// </summary>
        /// <param name="strCnn">رشته اتصال</param>
        public bool TestConnection(string strCnn)
        {
            try
            {
                // Replaces the shared connection before opening, so later Execuite and
                // ExecuiteTable calls target this string even if the open below fails.
                Cnn = new SqlConnection(strCnn);
                Cnn.Open();
                Cnn.Close();
                return true;
            }
            catch (Exception Ex)
            {
                LastOperationResult = Ex.Message;
                return false;
            }
        }
        /// <summary>
        /// عملیات اجراع کوئری
        /// </summary>
        /// <param name="q">متن کوئری</param>
        public bool Execuite(string q)
        {
            cmd = new SqlCommand(q, Cnn);
            try
            {
                // The connection is opened and closed around each statement, so none stays open
                // between calls; the catch closes it as well when the statement fails after
                // opening.
                Cnn.Open();
                cmd.ExecuteNonQuery();
                Cnn.Close();
                return true;
            }
            catch (Exception Ex)
            {
                this.LastOperationResult = Ex.Message;
                Cnn?.Close();
                return false;
            }
        }
        /// <summary>
        /// برگرداندن جدول برای نمایش
        /// </summary>
        public DataTable ExecuiteTable(string q)
        {
            try
            {
                // Fill opens a closed connection itself and closes it again afterwards, so no
                // explicit Open is needed here.
                SqlDataAdapter sd = new SqlDataAdapter(q, Cnn);
                DataTable dt = new DataTable();
                sd.Fill(dt);
                return dt;
            }
            catch (Exception ex)
            {
                this.LastOperationResult = ex.Message;
                // Null marks failure; a query that returns no rows yields an empty table instead.
                return null;
            }
        }
        /// <summary>
        /// فعال بودن سرویس اس کیوال
        /// </summary>
        /// <param name="myServiceName">نام سرویس</param>
        public bool GetStatusSqlServices(string myServiceName)
        {
            // A null or empty name falls back to the default instance's service name.
            myServiceName = string.IsNullOrEmpty(myServiceName) ? "MSSQLServer" : myServiceName;
            ServiceController SQLSvr = new ServiceController(myServiceName);
            try
            {
                // Compared as text, so any state other than Running, such as StartPending or
                // Paused, gives false; an unknown service name throws when Status is read and ends
                // in the catch.
                if (SQLSvr.Status.ToString() == "Running")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.LastOperationResult = ex.Message;
                return false;
            }
        }

        public void StartSqlServices(string myServiceName)
        {
            try
            {
                myServiceName = string.IsNullOrEmpty(myServiceName) ? "MSSQLServer" : myServiceName;
                ServiceController ServicesController = new ServiceController(myServiceName);
                // Only a stopped or stopping service is started; a running, paused or starting
                // service is left as it is.
                if (ServicesController.Status.Equals(ServiceControllerStatus.Stopped) | ServicesController.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    ServicesController.Start();
                    // Waits up to a minute for Running; a timeout is recorded.
                    ServicesController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                }
            }
            catch (Exception ex)
            {
                // The method returns nothing, so this message is the only sign of failure,
                // including a wait that times out.
                this.LastOperationResult = ex.Message;
            }
        }

        public List<String> GetNameIstance()
        {
            try
            {
                List<String> items = new List<string>();
                RegistryKey RSQL = Registry.LocalMachine;
                RSQL = RSQL.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
                // Null when no SQL Server key exists in this registry view.
                if (RSQL == null)
                    return null;
                else
                {
                    // A multi-string value with one entry per instance, for example MSSQLSERVER
                    // for the default instance plus any named instances; if the value is absent
                    // the cast yields null, the loop throws and the catch returns null.
                    string[] InstalledInstances = (string[])RSQL.GetValue("InstalledInstances");
                    RSQL.Close();
                    foreach (string IS in InstalledInstances)
                    {
                        items.Add(IS);
                    }
                    return items;
                }
            }
            catch (Exception ex)
            {
                this.LastOperationResult = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// دریافت تمام دیتابیس های یک کانکشن
        /// </summary>
        /// <param name="connectionString"></param>
        public List<string> GetAllDataBases(string connectionString)
        {
            try
            {

                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    sqlConnection.Open();
                    // Returns one row per database visible to the login, with the name in the
                    // database_name column.
                    var dataTable = sqlConnection.GetSchema("Databases");
                    sqlConnection.Close();
                    // No rows returns null, so callers see an empty server the same way as a
                    // failure.
                    if (dataTable == null || dataTable.Rows.Count < 1) return null;

                    var value = new List<string>();
                    foreach (DataRow row in dataTable.Rows)
                    {
                        value.Add(row["database_name"].ToString());
                    }
                    return value;
                }
            }
            catch (Exception ex)
            {
                this.LastOperationResult = ex.Message;
                return null;
            }
        }
    }
}
