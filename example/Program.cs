// example <connection string> <statement> <query> <script file> <service name>: runs each job once.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SqlAnalyzer;

class Program
{
    /// <summary>
    /// Static so that Show can print and then clear LastOperationResult on the same instance that
    /// ran each job.
    /// </summary>
    static ConnectionBll bll;

    static void Main(string[] args)
    {
        // args[0] also serves TestConnection and GetAllDataBases; args[4] is the service name for
        // status and start.
        bll = new ConnectionBll(args[0]);
        Show("TestConnection", bll.TestConnection(args[0]));
        Show("Execuite", bll.Execuite(args[1]));
        Show("ExecuiteTable", bll.ExecuiteTable(args[2]));
        Show("GetAllDataBases", bll.GetAllDataBases(args[0]));
        Show("GetNameIstance", bll.GetNameIstance());
        Show("GetStatusSqlServices", bll.GetStatusSqlServices(args[4]));
        bll.StartSqlServices(args[4]);
        Show("StartSqlServices, then GetStatusSqlServices", bll.GetStatusSqlServices(args[4]));
        ConnectionSmo smo = new ConnectionSmo(args[0]);
        Console.WriteLine("ConnectionSmo.Execute: " + smo.Execute(File.ReadAllText(args[3])) + " " + smo.LastOperationResult);
    }

    static void Show(string job, object result)
    {
        // A table becomes one string per row for the join below: rows (1, x) and (2, y) print as
        // "1, x; 2, y".
        if (result is DataTable)
            result = ((DataTable)result).Select().Select(row => string.Join(", ", row.ItemArray));
        if (result is IEnumerable<string>)
            result = string.Join("; ", (IEnumerable<string>)result);
        Console.WriteLine(job + ": " + (result ?? "null") + " " + bll.LastOperationResult);
        // Cleared so the message printed next to a job can only come from that job.
        bll.LastOperationResult = null;
    }
}
