// Stand-in for the Windows service manager (System.ServiceProcess), which Mono does not
// implement on Linux: each service's status is a word in a file named after the service,
// in the folder "services" beside the running program; a service with no file is not installed.
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        private string statusPath;

        public ServiceController(string name)
        {
            this.statusPath = Path.Combine(Application.StartupPath, "services", name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(this.statusPath))
                {
                    throw new InvalidOperationException("Service " + Path.GetFileName(this.statusPath) + " was not found on computer '.'.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(this.statusPath).Trim());
            }
        }

        public void Stop()
        {
            if (this.Status == ServiceControllerStatus.Running)
            {
                // This goes straight to Stopped, while a real service reports StopPending first.
                File.WriteAllText(this.statusPath, ServiceControllerStatus.Stopped.ToString());
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (this.Status != desiredStatus)
            {
                if (DateTime.Now >= end)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
