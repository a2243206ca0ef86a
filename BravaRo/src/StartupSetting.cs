/*
 * Reads and writes the sign-in startup task by running the system's schtasks.exe and judging each
 * outcome by its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BravaRo{
/// <summary>
/// Start at Windows sign-in through a Task Scheduler task that runs elevated, since managing the
/// VPN needs administrator rights.
/// </summary>
internal static class StartupSetting{const string Name="BravaRo";
 /// <summary>
 /// A query exits with 0 when the task exists.
 /// </summary>
 public static bool Enabled(){return Run("/Query /TN "+Name)==0;}
 /// <summary>
 /// /F overwrites an existing task, and the escaped quotes keep a path with spaces as one command.
 /// Disabling deletes only an existing task, so disabling twice is no error.
 /// </summary>
 public static void Save(bool enabled){if(enabled?Run("/Create /F /TN "+Name+" /SC ONLOGON /RL HIGHEST /TR \"\\\""+Application.ExecutablePath+"\\\"\"")!=0:Enabled()&&Run("/Delete /F /TN "+Name)!=0)throw new Exception("Не удалось сохранить автозапуск Windows.");}
 static int Run(string args){var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"schtasks.exe"),args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
  // Both streams are read asynchronously so a full pipe cannot stall the process. After 25 seconds
  // the process is killed and an exception is thrown.
  using(var process=Process.Start(info)){var output=process.StandardOutput.ReadToEndAsync();var error=process.StandardError.ReadToEndAsync();if(!process.WaitForExit(25000)){try{process.Kill();}catch{}throw new Exception("Планировщик заданий Windows не ответил.");}Task.WaitAll(output,error);return process.ExitCode;}}
}}
