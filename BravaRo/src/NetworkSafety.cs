/*
 * Refuses to continue while another TUN-style VPN adapter is up. CompetingVpn holds the matching
 * rule, and Check applies it to each adapter and throws on the first match.
 */
using System;
using System.Net.NetworkInformation;
namespace BravaRo{internal static class NetworkSafety{
/// <summary>
/// Only an adapter that is up counts. Its description must contain "sing-tun" or its name must
/// equal "throne-tun", ignoring case, and a null name or description is treated as empty.
/// </summary>
public static bool CompetingVpn(string name,string description,bool up){return up&&((description??"").IndexOf("sing-tun",StringComparison.OrdinalIgnoreCase)>=0||(name??"").Equals("throne-tun",StringComparison.OrdinalIgnoreCase));}
public static void Check(){foreach(var item in NetworkInterface.GetAllNetworkInterfaces())if(CompetingVpn(item.Name,item.Description,item.OperationalStatus==OperationalStatus.Up))throw new Exception("Включён другой VPN (Throne / sing-tun). Отключи его VPN или режим TUN, затем нажми «Подключить VPN» в Еноте. Два VPN одновременно могут мешать интернету.");}
}}
