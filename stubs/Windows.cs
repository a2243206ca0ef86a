// Stand-in, compiled into BravaRo.exe only off Windows: the Windows service manager and Windows
// accounts that Mono does not implement, in the framework's own namespaces so that the program's
// `using` lines find them. A service's state is the file that the AmneziaWG engine stand-in
// (AmneziaWG/amneziawg.exe) writes under the temp folder's bravaro-services; root counts as the
// administrator. The first account query sets the program's own Data.TestMode, because Mono has no
// folder ACLs. (A module initializer cannot: it would run Data's static constructor before Mono's
// configuration system is ready, and JavaScriptSerializer would then fail for the whole run.)
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.ServiceProcess {
    sealed class ServiceController : IDisposable {
        readonly string name;
        public ServiceController(string name) { this.name = name; }
        internal static string Folder { get { return Path.Combine(Path.GetTempPath(), "bravaro-services"); } }
        public ServiceControllerStatus Status {
            get {
                string path = Path.Combine(Folder, name, "status");
                if (!File.Exists(path)) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(path).Trim());
            }
        }
        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            for (var end = DateTime.UtcNow + timeout; Status != desired; Thread.Sleep(250))
                if (DateTime.UtcNow > end) throw new System.ServiceProcess.TimeoutException("Time out has expired and the operation has not been completed.");
        }
        public void Dispose() { }
    }
}

namespace System.Security.Principal {
    sealed class WindowsIdentity {
        /// <summary>The Unix user as the SID that Samba gives it (S-1-22-1-uid).</summary>
        public SecurityIdentifier User { get { return new SecurityIdentifier("S-1-22-1-" + Uid); } }
        internal static string Uid { get { return Regex.Match(File.ReadAllText("/proc/self/status"), @"Uid:\s+(\d+)").Groups[1].Value; } }
        public static WindowsIdentity GetCurrent() { BravaRo.Data.TestMode = true; return new WindowsIdentity(); }
    }
    sealed class WindowsPrincipal {
        public WindowsPrincipal(WindowsIdentity identity) { }
        public bool IsInRole(WindowsBuiltInRole role) { return role == WindowsBuiltInRole.Administrator && WindowsIdentity.Uid == "0"; }
    }
}
