/*
 * Decides whether a fetched release is newer than the running version 0.7.6, checks a release's
 * shape before it is used, and spaces out update checks. Fetch asks the API's app/windows route,
 * takes its "release" child and runs Validate on it, so a bad release comes out as an exception
 * and not as a result. Tests covers each method with release dictionaries built in place.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace BravaRo{
internal static class AppUpdates{static readonly Version Current=new Version(0,7,6);
 /// <summary>
 /// System.Version compares part by part as numbers, so 0.7.10 beats 0.7.6 even though it sorts
 /// lower as text. A null release or a name like "latest" that fails to parse gives false.
 /// </summary>
 public static bool Newer(Dictionary<string,object> release){Version version;return release!=null&&Version.TryParse(Data.Text(release,"version_name"),out version)&&version>Current;}
 /// <summary>
 /// A release needs a three-part version and an https download on the site's own host; an empty
 /// release fails too.
 /// </summary>
 public static void Validate(Dictionary<string,object> release){Uri url;if(release==null||!Regex.IsMatch(Data.Text(release,"version_name"),@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}$")||!Uri.TryCreate(Data.Text(release,"download_url"),UriKind.Absolute,out url)||url.Scheme!=Uri.UriSchemeHttps||url.Host!="www.tunnel-app.example")throw new Exception("Неверные данные обновления.");}
 public static Dictionary<string,object> Fetch(){var release=Data.Child(new Api().Request("app/windows",null,false),"release");Validate(release);return release;}
 /// <summary>
 /// Due once the gap reaches 86400: with now at 1000000, an attempt at 913601 (86399 earlier) is
 /// not due, but one at 913600 is.
 /// </summary>
 public static bool Due(long now,long attempt){return now-attempt>=86400;}
 public static void Tests(Action<bool> check){Func<string,string,Dictionary<string,object>> release=(version,url)=>new Dictionary<string,object>{{"version_name",version},{"download_url",url}};const string site="https://www.tunnel-app.example/BravaRo.exe";
  check(!Newer(release("0.7.6",site))&&Newer(release("0.7.10",site))&&Newer(release("1.0.0",site))&&!Newer(release("0.7.5",site))&&!Newer(release("latest",site))&&!Newer(null));
  check(BravaRo.Tests.Error(()=>Validate(release("0.8.0",site)))=="");
  // The refused cases are an empty release, a two-part version, plain http, a foreign host and
  // null, and each gives the same message.
  foreach(var bad in new[]{new Dictionary<string,object>(),release("0.8",site),release("0.8.0","http://www.tunnel-app.example/BravaRo.exe"),release("0.8.0","https://downloads.example/BravaRo.exe"),null})check(BravaRo.Tests.Error(()=>Validate(bad))=="Неверные данные обновления.");
  check(!Due(1000000,1000000-86399)&&Due(1000000,1000000-86400)&&Due(1000000,0));}
}
/// <summary>
/// Serialised as {"attempt":…,"release":…}, the shape the window reads back from updates.bin.
/// </summary>
internal sealed class Pair<TAttempt,TRelease>{public TAttempt attempt;public TRelease release;public Pair(TAttempt attempt,TRelease release){this.attempt=attempt;this.release=release;}}
}
