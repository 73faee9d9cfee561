// Stand-in for the Windows service control manager: each service is the registry key
// HKLM\SYSTEM\CurrentControlSet\Services\<name>, its state the DWORD value Status.
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1, StopPending = 3, Running
    }

    public class ServiceController
    {
        string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        RegistryKey Key(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, writable);
            if (key == null)
                throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            return key;
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Key(false).GetValue("Status", ServiceControllerStatus.Stopped); }
        }

        public void Start()
        {
            // Sets Running at once, unlike Windows, which passes through StartPending and throws
            // if the service already runs.
            Key(true).SetValue("Status", (int)ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            if (!SpinWait.SpinUntil(() => Status == status, timeout))
                throw new TimeoutException();
        }
    }
}
