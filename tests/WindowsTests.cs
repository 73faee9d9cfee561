/*
 * Tests ConnectionBll's registry and service lookups on a Mono registry whose storage
 * MONO_REGISTRY_PATH points at a new temporary folder, so a run starts with no keys. Service fakes
 * an installed service by writing a Status value under the Services key named after it.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using SqlAnalyzer;
using Xunit;

public class WindowsTests
{
    ConnectionBll bll = new ConnectionBll();

    static WindowsTests()
    {
        // Set in the static constructor so it is in place before any test here touches Registry.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
    }

    static void Service(string name, ServiceControllerStatus status)
    {
        Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + name).SetValue("Status", (int)status);
    }

    [Fact]
    public void GetNameIstanceReadsInstalledInstances()
    {
        string[] names = { "MSSQLSERVER", "SQLEXPRESS" };
        Assert.Null(bll.GetNameIstance());
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server").SetValue("InstalledInstances", names);
        Assert.Equal(names, bll.GetNameIstance());
    }

    [Fact]
    public void GetStatusSqlServicesIsTrueOnlyForARunningService()
    {
        Service("MSSQLServer", ServiceControllerStatus.Running);
        Service("SQLStopped", ServiceControllerStatus.Stopped);
        Assert.True(bll.GetStatusSqlServices(""));
        Assert.False(bll.GetStatusSqlServices("SQLStopped"));
        // A service with no key gives false and a message that names it.
        Assert.False(bll.GetStatusSqlServices("SQLMissing"));
        Assert.Contains("SQLMissing", bll.LastOperationResult);
    }

    [Fact]
    public void StartSqlServicesStartsAStoppedService()
    {
        Service("SQLStart", ServiceControllerStatus.Stopped);
        bll.StartSqlServices("SQLStart");
        Assert.True(bll.GetStatusSqlServices("SQLStart"));
    }
}
