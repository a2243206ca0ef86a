using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
namespace BravaRo{internal static class SiteExceptions{
/// <summary>
/// One host a line: scheme, path, port and a trailing dot are cut off, the rest is lowered and an
/// international name becomes its xn-- form. Blank lines and repeats are skipped; more than 20
/// hosts or anything that is not a host name is refused.
/// </summary>
public static List<string> Parse(string text){var hosts=new List<string>();foreach(string raw in (text??"").Replace("\r","").Split('\n')){string host=Regex.Replace(raw.Trim().ToLowerInvariant(),"^[a-z]+://","");host=Regex.Replace(host,"[/?#:].*$","").TrimEnd('.');if(host=="")continue;
 try{host=new IdnMapping().GetAscii(host);}catch(ArgumentException){}
 if(host.Length>253||!Regex.IsMatch(host,@"^([a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z][a-z0-9-]{0,61}[a-z0-9]$"))throw new Exception("Неверный адрес сайта: "+raw.Trim()+". Пример: example.com");
 if(!hosts.Contains(host))hosts.Add(host);}
 if(hosts.Count>20)throw new Exception("Можно добавить до 20 сайтов.");return hosts;}
/// <summary>
/// The IPv4 addresses of the hosts; a host that does not resolve is skipped, so one lost site never
/// stops the connection.
/// </summary>
public static List<IPAddress> Resolve(List<string> hosts){var addresses=new List<IPAddress>();foreach(string host in hosts){try{foreach(var address in Dns.GetHostAddresses(host))if(address.AddressFamily==AddressFamily.InterNetwork&&!addresses.Contains(address))addresses.Add(address);}catch(SocketException){}}return addresses;}
/// <summary>
/// Replaces the IPv4 route 0.0.0.0/0 of the validated config with the smallest set of prefixes
/// that covers every address but the excluded ones, so those go around the tunnel.
/// </summary>
public static string Apply(string config,List<IPAddress> excluded){if(excluded==null||excluded.Count==0)return config;var blocks=new List<KeyValuePair<uint,int>>{new KeyValuePair<uint,int>(0,0)};
 foreach(var address in excluded){if(address.AddressFamily!=AddressFamily.InterNetwork)continue;uint ip=Number(address);int i=blocks.FindIndex(x=>(ip&Mask(x.Value))==x.Key);if(i<0)continue;var block=blocks[i];blocks.RemoveAt(i);
  for(int length=block.Value+1;length<=32;length++)blocks.Add(new KeyValuePair<uint,int>((ip&Mask(length))^(1u<<(32-length)),length));}
 string routes=string.Join(", ",blocks.OrderBy(x=>x.Key).Select(x=>new IPAddress(new[]{(byte)(x.Key>>24),(byte)(x.Key>>16),(byte)(x.Key>>8),(byte)x.Key})+"/"+x.Value));
 return Regex.Replace(config,@"(?m)^AllowedIPs = 0\.0\.0\.0/0, ::/0(?=\r?$)","AllowedIPs = "+routes+", ::/0");}
static uint Mask(int length){return length==0?0:uint.MaxValue<<(32-length);}
static uint Number(IPAddress address){byte[] b=address.GetAddressBytes();return (uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3];}
public static void Tests(Action<bool> check){
 check(string.Join(",",Parse(" HTTPS://Example.COM/path?q=1\r\n\nexample.com\nwww.example.org.:443\nпример.рф"))=="example.com,www.example.org,xn--e1afmkfd.xn--p1ai");
 check(BravaRo.Tests.Error(()=>Parse("not a host"))=="Неверный адрес сайта: not a host. Пример: example.com"&&BravaRo.Tests.Error(()=>Parse("10.0.0.1"))!=""&&BravaRo.Tests.Error(()=>Parse("-bad.example"))!="");
 var many=Enumerable.Range(1,21).Select(i=>"site"+i+".example").ToList();check(Parse(string.Join("\n",many.Take(20))).Count==20&&BravaRo.Tests.Error(()=>Parse(string.Join("\n",many)))=="Можно добавить до 20 сайтов.");
 check(string.Join(",",Resolve(new List<string>{"www.service.example","missing.invalid"}))=="127.0.0.1");
 string config="[Interface]\nAddress = 10.8.0.2/32\n[Peer]\nAllowedIPs = 0.0.0.0/0, ::/0\nEndpoint = 203.0.113.10:51820\n";var excluded=new List<IPAddress>{IPAddress.Parse("10.1.2.3"),IPAddress.Parse("10.1.2.4"),IPAddress.Parse("255.255.255.255"),IPAddress.Parse("10.1.2.3")};
 string applied=Apply(config,excluded),line=applied.Split('\n').First(l=>l.StartsWith("AllowedIPs = "));var routes=line.Substring(13).Split(new[]{", "},StringSplitOptions.None);
 var ranges=routes.Where(r=>r!="::/0").Select(r=>new KeyValuePair<uint,int>(Number(IPAddress.Parse(r.Split('/')[0])),int.Parse(r.Split('/')[1]))).ToList();
 check(routes.Last()=="::/0"&&ranges.Sum(r=>Math.Pow(2,32-r.Value))==Math.Pow(2,32)-3&&!excluded.Any(a=>ranges.Any(r=>(Number(a)&Mask(r.Value))==r.Key)));
 check(applied.Replace(line,"AllowedIPs = 0.0.0.0/0, ::/0")==config&&Apply(config,new List<IPAddress>())==config);}
}}
