using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace BravaRo{
/// <summary>
/// Seconds from a monotonic counter, so a change of the wall clock never moves a retry time.
/// </summary>
internal static class LinkClock{public static long Now{get{return Stopwatch.GetTimestamp()/Stopwatch.Frequency;}}}
/// <summary>
/// Decides when a lost link is worth a tunnel restart: three failed probes in a row spanning at
/// least 12 clock units. Failures caused by the network itself (NetworkChanged) start the count
/// over. Each restart or failed start waits longer than the one before: 15, 30, 60, 120, then 240.
/// </summary>
internal sealed class RecoveryPolicy{int failures,attempts;long since;
 public void Reset(){failures=0;attempts=0;}
 public void NetworkChanged(){failures=0;}
 public void RecordAttempt(){attempts++;}
 public long FailedDelay(){RecordAttempt();return Math.Min(240L,15L<<Math.Min(attempts-1,4));}
 public bool Observe(long now,bool healthy){if(healthy){Reset();return false;}if(failures++==0)since=now;if(failures<3||now-since<12)return false;failures=0;return true;}
 public static void Tests(Action<bool> check){var policy=new RecoveryPolicy();
  check(!policy.Observe(100,false)&&!policy.Observe(106,false)&&policy.Observe(112,false)&&!policy.Observe(118,false));
  policy.Reset();policy.Observe(200,false);policy.Observe(201,false);check(!policy.Observe(202,false)&&policy.Observe(212,false));
  policy.Observe(300,false);policy.Observe(306,true);policy.Observe(312,false);check(!policy.Observe(318,false));
  policy.Observe(400,false);policy.Observe(406,false);policy.NetworkChanged();check(!policy.Observe(412,false));
  policy.Reset();var delays=new List<long>();for(int i=0;i<6;i++)delays.Add(policy.FailedDelay());check(string.Join(",",delays)=="15,30,60,120,240,240");
  policy.Reset();policy.RecordAttempt();check(policy.FailedDelay()==30);policy.Observe(500,true);check(policy.FailedDelay()==15);}
}}
