using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace BravaRo{
internal static class AppUpdates{static readonly Version Current=new Version(0,7,6);
 public static bool Newer(Dictionary<string,object> release){Version version;return release!=null&&Version.TryParse(Data.Text(release,"version_name"),out version)&&version>Current;}
 /// <summary>
 /// A release needs a three-part version and an https download on the site's own host; an empty
 /// release fails too.
 /// </summary>
 public static void Validate(Dictionary<string,object> release){Uri url;if(release==null||!Regex.IsMatch(Data.Text(release,"version_name"),@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4}$")||!Uri.TryCreate(Data.Text(release,"download_url"),UriKind.Absolute,out url)||url.Scheme!=Uri.UriSchemeHttps||url.Host!="www.tunnel-app.example")throw new Exception("Неверные данные обновления.");}
 public static Dictionary<string,object> Fetch(){var release=Data.Child(new Api().Request("app/windows",null,false),"release");Validate(release);return release;}
 public static bool Due(long now,long attempt){return now-attempt>=86400;}
}
/// <summary>
/// Serialised as {"attempt":…,"release":…}, the shape the window reads back from updates.bin.
/// </summary>
internal sealed class Pair<TAttempt,TRelease>{public TAttempt attempt;public TRelease release;public Pair(TAttempt attempt,TRelease release){this.attempt=attempt;this.release=release;}}
}
