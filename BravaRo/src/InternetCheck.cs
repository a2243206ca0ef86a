using System;
using System.Net;
using System.Net.Cache;
using System.Net.Sockets;
using System.Threading;
namespace BravaRo{
/// <summary>
/// HTTPS reachability of the service's health route, with a second host of the service as backup.
/// While the tunnel named by the caller runs it carries the default route, so the same probe then
/// goes through it.
/// </summary>
internal static class InternetCheck{const string Probe=Api.Base+"/api/v1/health",Backup="https://www.service.example/api/v1/health";
 public static bool ThroughTunnel(string name){bool dnsOk;return ThroughTunnel(name,CancellationToken.None,out dnsOk);}
 public static bool ThroughTunnel(string name,CancellationToken cancel,out bool dnsOk){return Reachable(cancel,out dnsOk);}
 public static bool WithoutTunnel(){bool dnsOk;return Reachable(CancellationToken.None,out dnsOk);}
 /// <summary>
 /// dnsOk tells whether any probe host resolved. The journal records when only the backup answered.
 /// </summary>
 static bool Reachable(CancellationToken cancel,out bool dnsOk){dnsOk=false;
  foreach(string url in new[]{Probe,Backup}){cancel.ThrowIfCancellationRequested();
   try{dnsOk|=Dns.GetHostAddresses(new Uri(url).Host).Length>0;}catch(SocketException){}
   if(Answers(url,cancel)){DiagnosticJournal.Backup(url==Backup);return true;}}
  return false;}
 /// <summary>
 /// Only a direct 200 or 204 counts; a redirect is what a captive portal answers.
 /// </summary>
 static bool Answers(string url,CancellationToken cancel){var request=(HttpWebRequest)WebRequest.Create(url);request.AllowAutoRedirect=false;request.Timeout=request.ReadWriteTimeout=8000;request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
  using(cancel.Register(request.Abort))try{using(var response=(HttpWebResponse)request.GetResponse())return response.StatusCode==HttpStatusCode.OK||response.StatusCode==HttpStatusCode.NoContent;}catch(WebException){return false;}}
}}
