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
 foreach(var address in excluded){byte[] b=address.GetAddressBytes();if(b.Length!=4)continue;uint ip=(uint)b[0]<<24|(uint)b[1]<<16|(uint)b[2]<<8|b[3];int i=blocks.FindIndex(x=>(ip&Mask(x.Value))==x.Key);if(i<0)continue;var block=blocks[i];blocks.RemoveAt(i);
  for(int length=block.Value+1;length<=32;length++)blocks.Add(new KeyValuePair<uint,int>((ip&Mask(length))^(1u<<(32-length)),length));}
 string routes=string.Join(", ",blocks.OrderBy(x=>x.Key).Select(x=>new IPAddress(new[]{(byte)(x.Key>>24),(byte)(x.Key>>16),(byte)(x.Key>>8),(byte)x.Key})+"/"+x.Value));
 return Regex.Replace(config,@"(?m)^AllowedIPs = 0\.0\.0\.0/0, ::/0(?=\r?$)","AllowedIPs = "+routes+", ::/0");}
static uint Mask(int length){return length==0?0:uint.MaxValue<<(32-length);}
}}
