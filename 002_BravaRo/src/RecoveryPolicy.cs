using System;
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
}}
