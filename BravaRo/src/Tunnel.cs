/*
 * Drives the AmneziaWG Windows service for one tunnel per device, named from the first 12
 * characters of DeviceId. Start validates the configuration, adds site exceptions and writes it to
 * a private per-user folder. It then has amneziawg.exe install it as a service, waits for the
 * service to run and sets it to start on demand, and it deletes the file whatever happens. Stop
 * uninstalls the service, and Handshake reads awg.exe output to tell whether the peer answered
 * recently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
namespace BravaRo{internal sealed class Tunnel{public readonly string Name="BravaRo-"+Data.DeviceId().Substring(0,12);
        public string ServiceName{get{return "AmneziaWGTunnel$"+Name;}}
        string Engine{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AmneziaWG","amneziawg.exe");}}
        public bool Available{get{string exe=Engine;return File.Exists(exe)&&File.Exists(Path.Combine(Path.GetDirectoryName(exe),"awg.exe"));}}
        /// <summary>
        /// ServiceController throws InvalidOperationException when no service has this name, which
        /// reads as not running.
        /// </summary>
        public bool Running{get{try{using(var s=new ServiceController(ServiceName))return s.Status==ServiceControllerStatus.Running;}catch(InvalidOperationException){return false;}}}
        /// <summary>
        /// Both pipes are read asynchronously before waiting, so a child that fills one cannot
        /// stall. The process is killed after 25 seconds, any nonzero exit code becomes a generic
        /// error, and standard output is returned.
        /// </summary>
        static string Execute(string exe,string args){var info=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};using(var process=Process.Start(info)){var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(25000)){try{process.Kill();}catch{}throw new Exception("Компонент VPN не ответил вовремя.");}Task.WaitAll(output,error);if(process.ExitCode!=0)throw new Exception("Не удалось управлять VPN. Перезапусти Енота и повтори.");return output.Result;}}
        public void Start(string config,List<IPAddress> excluded){if(!Available)throw new Exception("Сначала установи компонент VPN: запусти «Установить Енот» из папки приложения.");
 // The configuration file lives only for the install: finally deletes it. If any step fails, Stop
 // is attempted, its own error is ignored, and the original exception is rethrown.
 string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BravaRo",System.Security.Principal.WindowsIdentity.GetCurrent().User.Value);Data.PrivateDirectory(folder);string path=Path.Combine(folder,Name+".conf");if(File.Exists(path)&&(File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new Exception("Неверный файл подключения.");File.WriteAllText(path,SiteExceptions.Apply(Configuration.Validate(config),excluded),new UTF8Encoding(false));try{Execute(Engine,"/installtunnelservice \""+path+"\"");using(var service=new ServiceController(ServiceName))service.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(20));Execute(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"sc.exe"),"config \""+ServiceName+"\" start= demand");}catch{try{Stop();}catch{}throw;}finally{if(File.Exists(path))File.Delete(path);}}
/// <summary>
/// Without the engine a service cannot be uninstalled through it, so a running one raises an error
/// and a stopped one needs nothing.
/// </summary>
public void Stop(){if(!Available){if(Running)throw new Exception("Компонент VPN удалён. Останови подключение в службах Windows.");return;}
// Reading Status only probes whether the service exists; a missing service throws and leaves
// installed false.
bool installed=false;try{using(var service=new ServiceController(ServiceName)){var state=service.Status;installed=true;}}catch(System.InvalidOperationException){}
// If the service is still running after uninstalling, the call reports failure.
if(installed)Execute(Engine,"/uninstalltunnelservice "+Name);if(Running)throw new Exception("Не удалось отключить VPN.");}
        /// <summary>
        /// Each output line is a peer and a Unix time of its last handshake; 0 means none. The
        /// result is true if any handshake is 0 to 179 seconds old, for example one 60 seconds ago.
        /// </summary>
        public bool Handshake(){if(!Running)return false;string text=Execute(Path.Combine(Path.GetDirectoryName(Engine),"awg.exe"),"show "+Name+" latest-handshakes");foreach(string line in text.Trim().Split('\n')){string[] parts=line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);long seconds;if(parts.Length==2&&long.TryParse(parts[1],out seconds)&&seconds>0&&Data.Now-seconds>=0&&Data.Now-seconds<180)return true;}return false;}
}}
