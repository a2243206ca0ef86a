using System;
using System.Collections.Generic;
using System.IO;
namespace BravaRo{
/// <summary>
/// Runs every class's Tests with a fresh data folder, in test mode as --ui-smoke is, and prints "N passed, N failed" last; the exit
/// code is 0 only when none failed.
/// </summary>
internal static class Tests{
 public static int Run(){Data.TestMode=true;Data.Folder=Path.Combine(Path.GetTempPath(),"BravaRo-tests-"+Guid.NewGuid().ToString("N"));int passed=0,failed=0;
  var suites=new Dictionary<string,Action<Action<bool>>>{{"DiagnosticJournal",DiagnosticJournal.Tests},{"SubscriptionView",SubscriptionView.Tests},{"DeviceAccess",DeviceAccess.Tests},{"LinkHealth",LinkHealth.Tests},{"Configuration",Configuration.Tests},{"Data",Data.Tests},{"Api",Api.Tests},{"SiteExceptions",SiteExceptions.Tests},{"RecoveryPolicy",RecoveryPolicy.Tests},{"AppUpdates",AppUpdates.Tests},{"MainWindow",MainWindow.Tests}};
  foreach(var suite in suites){int index=0;try{suite.Value(ok=>{index++;if(ok)passed++;else{failed++;Console.WriteLine("FAIL "+suite.Key+" #"+index);}});}catch(Exception e){failed++;Console.WriteLine("FAIL "+suite.Key+" after #"+index+": "+e);}}
  try{Directory.Delete(Data.Folder,true);}catch{}
  Console.WriteLine(passed+" passed, "+failed+" failed");return failed==0?0:1;}
 /// <summary>
 /// The message of what action throws, or "" when it throws nothing.
 /// </summary>
 internal static string Error(Action action){try{action();return "";}catch(Exception e){return e.Message;}}
}}
