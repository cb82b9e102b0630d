// Stand-in for the Windows service control manager (System.ServiceProcess), which these machines
// lack: a service is the process whose id the WMI repository's Win32_Service instance of that name
// holds in ProcessId, and stopping it ends that process.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Threading;

namespace System.ServiceProcess {
  public enum ServiceControllerStatus { Stopped = 1 }

  public class ServiceController : IDisposable {
    readonly string name; Process process;
    public ServiceController(string name) { this.name = name; }
    public void Stop() { using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ProcessId FROM Win32_Service WHERE Name = '" + name.Replace("\\", "\\\\").Replace("'", "\\'") + "'")) using (ManagementObjectCollection services = searcher.Get()) { foreach (ManagementObject service in services) { process = Process.GetProcessById(Convert.ToInt32(service["ProcessId"], CultureInfo.InvariantCulture)); process.Kill(); return; } } throw new InvalidOperationException("Cannot open " + name + " service on computer '.'."); }
    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) { Stopwatch clock = Stopwatch.StartNew(); while (process != null && !process.HasExited) { if (clock.Elapsed >= timeout) { throw new TimeoutException("Time out has expired and the operation has not been completed."); } Thread.Sleep(100); } }
    public void Dispose() { if (process != null) { process.Dispose(); } }
  }
}
