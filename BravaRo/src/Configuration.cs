/*
 * Checks VPN configuration text against fixed allow-lists and rebuilds it in a normalized form.
 * Lines are read one at a time: blank lines and '#' comments are dropped, exact section headers
 * are copied, and each key=value line must be allowed in its section and appear there only once.
 * Keys, the endpoint, the port and the routes get further value checks. The rebuilt text is
 * returned only when the required keys are present and there is exactly one [Interface] and one
 * [Peer].
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
namespace BravaRo{internal static class Configuration{public static string Validate(string input){if(input==null||input.Length>16384||input.IndexOf('\0')>=0)throw new Exception("Неверные настройки VPN.");var iface=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"PrivateKey","Address","DNS","MTU","Jc","Jmin","Jmax","S1","S2","S3","S4","H1","H2","H3","H4","I1","I2","I3","I4","I5","HeaderProtectionKey"};var peer=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"PublicKey","PresharedKey","AllowedIPs","Endpoint","PersistentKeepalive"};var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string section="";int iCount=0,pCount=0;var output=new System.Text.StringBuilder();foreach(string raw in input.Replace("\r","").Split('\n')){string line=raw.Trim();if(line==""||line.StartsWith("#"))continue;if(line=="[Interface]"){section="Interface";iCount++;output.AppendLine(line);continue;}if(line=="[Peer]"){section="Peer";pCount++;output.AppendLine(line);continue;}int eq=line.IndexOf('=');if(eq<1)throw new Exception("Неверные настройки VPN.");string k=line.Substring(0,eq).Trim(),v=line.Substring(eq+1).Trim();if(!(section=="Interface"?iface.Contains(k):section=="Peer"&&peer.Contains(k))||!seen.Add(section+"/"+k))throw new Exception("Настройки содержат неподдерживаемую команду.");
// Every key whose name ends in "Key" must be base64 decoding to exactly 32 bytes; bad base64 and a
// wrong length both give the same message.
if(k.EndsWith("Key",StringComparison.OrdinalIgnoreCase)){try{byte[] b=Convert.FromBase64String(v);if(b.Length!=32)throw new Exception("Неверный VPN-ключ.");}catch{throw new Exception("Неверный VPN-ключ.");}}
// The endpoint must be the single host in the pattern, followed by 1 to 5 port digits.
if(k.Equals("Endpoint",StringComparison.OrdinalIgnoreCase)&&!Regex.IsMatch(v,@"^203\.0\.113\.10:[0-9]{1,5}$"))throw new Exception("Неверный адрес VPN-сервера.");
// Five digits still allow values above 65535, so the number is range-checked: ":99999" and ":0"
// both fail here.
if(k.Equals("Endpoint",StringComparison.OrdinalIgnoreCase)){int port=int.Parse(v.Substring(v.LastIndexOf(':')+1));if(port<1||port>65535)throw new Exception("Неверный порт VPN.");}
if(k.Equals("AllowedIPs",StringComparison.OrdinalIgnoreCase)){if(v.Replace(" ","")!="0.0.0.0/0"&&v.Replace(" ","")!="0.0.0.0/0,::/0")throw new Exception("Неверные маршруты VPN.");v="0.0.0.0/0, ::/0";}
// Accepted lines are written back as "Key = value", keeping the key's case from the input.
output.AppendLine(k+" = "+v);}
// The required-key check comes before the section count, so a missing key is reported even when
// the headers are also wrong.
foreach(string required in new[]{"Interface/PrivateKey","Interface/Address","Interface/DNS","Peer/PublicKey","Peer/Endpoint","Peer/AllowedIPs"})if(!seen.Contains(required))throw new Exception("Неполные настройки VPN.");if(iCount!=1||pCount!=1)throw new Exception("Неверное число VPN-серверов.");return output.ToString();}
public static void Tests(Action<bool> check){string key=Convert.ToBase64String(new byte[32]),good="[Interface]\nPrivateKey = "+key+"\nAddress = 10.8.0.2/32\nDNS = 10.8.0.1\n# note\n[Peer]\nPublicKey = "+key+"\nEndpoint = 203.0.113.10:51820\nAllowedIPs = 0.0.0.0/0\n";
 // The accepted sample must come out with the widened routes and without its comment line.
 check(Validate(good).Contains("AllowedIPs = 0.0.0.0/0, ::/0")&&!Validate(good).Contains("note"));
 // Each refused input is paired with the exact message expected: "Persistent" has no '=', PostUp
 // is not allowed, and a second Endpoint is a duplicate.
 var refused=new[]{new string[]{null,"Неверные настройки VPN."},new[]{good+"Persistent\n","Неверные настройки VPN."},new[]{good.Replace("DNS","PostUp"),"Настройки содержат неподдерживаемую команду."},new[]{good+"Endpoint = 203.0.113.10:51820\n","Настройки содержат неподдерживаемую команду."},new[]{good.Replace("PublicKey = "+key,"PublicKey = "+Convert.ToBase64String(new byte[16])),"Неверный VPN-ключ."},new[]{good.Replace("203.0.113.10:","198.51.100.7:"),"Неверный адрес VPN-сервера."},new[]{good.Replace(":51820",":0"),"Неверный порт VPN."},new[]{good.Replace(":51820",":99999"),"Неверный порт VPN."},new[]{good.Replace("0.0.0.0/0","10.0.0.0/8"),"Неверные маршруты VPN."},new[]{good.Replace("DNS = 10.8.0.1\n",""),"Неполные настройки VPN."},new[]{good+"[Peer]\n","Неверное число VPN-серверов."}};
 foreach(var item in refused)check(BravaRo.Tests.Error(()=>Validate(item[0]))==item[1]);}
}}
