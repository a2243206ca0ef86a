/*
 * Works out whether a VPN link is usable and what status text to show. Check first builds a
 * fingerprint of the physical interfaces, and an empty one means no network. Otherwise it tests
 * the internet through the tunnel and tries a handshake if that fails while DNS works. Classify
 * turns these results into a LinkState, and Message maps that state to text.
 */
using System;
using System.Net;
using System.Threading;
using System.Linq;

namespace BravaRo {
internal enum LinkState { Online, NoNetwork, NoInternet, Dns, Unconfirmed }
internal static class LinkHealth {
    /// <summary>
    /// True only when all five conditions hold. For example, started 1 with current 2 gives false
    /// even if everything else passes.
    /// </summary>
    public static bool Accept(bool wanted, bool closing, bool busy, int started, int current, bool cancelled) { return wanted && !closing && !busy && started == current && !cancelled; }
    /// <summary>
    /// Never yields NoInternet. Without a physical link the result is NoNetwork whatever the other
    /// flags say. The handshake only matters when the tunnel check fails but DNS succeeds, so
    /// (true,false,true,true) gives Dns.
    /// </summary>
    public static LinkState Classify(bool physical, bool tunnel, bool dns, bool handshake) { return physical ? (tunnel ? LinkState.Online : (dns && handshake ? LinkState.Dns : LinkState.Unconfirmed)) : LinkState.NoNetwork; }
    public static string PhysicalFingerprint(string tunnelName) {
        // Any exception returns "unknown", which is not empty, so Check goes on as if a link
        // exists.
        try {
            var items = new System.Collections.Generic.List<string>();
            foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                if (nic.Name == tunnelName || nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
                var p = nic.GetIPProperties();
                // Interfaces without a gateway are skipped. If none remain, the result is "" and
                // Check reports NoNetwork.
                if (p.GatewayAddresses.Count == 0) continue;
                var addr = string.Join(",", p.UnicastAddresses.Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6).Select(a => a.Address.ToString()).OrderBy(a => a));
                var gw = string.Join(",", p.GatewayAddresses.Select(a => a.Address.ToString()).OrderBy(a => a));
                items.Add(nic.Id + "/" + addr + "/" + gw);
            }
            // Ordinal sorting makes the string independent of the order in which interfaces are
            // listed.
            items.Sort(StringComparer.Ordinal);
            return string.Join(";", items);
        } catch { return "unknown"; }
    }
    public static LinkState Check(Tunnel tunnel, CancellationToken cancel) {
        var hadLink = PhysicalFingerprint(tunnel.Name) != "";
        bool dnsOk = false;
        if (!hadLink) return LinkState.NoNetwork;
        bool ok = InternetCheck.ThroughTunnel(tunnel.Name, cancel, out dnsOk);
        // Each blocking step is followed by a cancellation check, so a cancelled check throws
        // instead of returning a state.
        cancel.ThrowIfCancellationRequested();
        bool fresh = false;
        // A handshake exception leaves fresh false, which gives Unconfirmed.
        if (!ok && dnsOk) { try { fresh = tunnel.Handshake(); } catch {} }
        cancel.ThrowIfCancellationRequested();
        return Classify(hadLink, ok, dnsOk, fresh);
    }
    public static string Message(LinkState state) { switch (state) {
     case LinkState.Dns: return "Туннель отвечает, но DNS не разрешает адреса. Повторяем проверку…";
     case LinkState.NoInternet: return "Интернет в сети пока не подтверждён. Ждём восстановления…";
     case LinkState.NoNetwork: return "Ждём подключения к Wi-Fi или кабельной сети…";
     case LinkState.Online: return "VPN подключён · интернет проверен";
     default: return "Связь через VPN не подтверждена. Проверяем соединение…"; } }
    public static void Tests(Action<bool> check) {
        check(Classify(false,false,false,false)==LinkState.NoNetwork);
        check(Classify(true,true,true,false)==LinkState.Online);
        check(Classify(true,false,true,true)==LinkState.Dns);
        check(Classify(true,false,true,false)==LinkState.Unconfirmed);
        check(Classify(true,false,false,true)==LinkState.Unconfirmed);
        check(Accept(true,false,false,1,1,false)); check(!Accept(false,false,false,1,1,false)); check(!Accept(true,false,false,1,2,false)); check(!Accept(true,false,false,1,1,true)); check(!Accept(true,true,false,1,1,false)); check(!Accept(true,false,true,1,1,false));
    }
}
}
