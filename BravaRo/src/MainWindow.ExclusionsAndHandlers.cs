/*
 * Drives the per-site VPN exclusion page and the window's thin event handlers, and starts, stops
 * and restarts the tunnel. Exclusions live in two shared collections: the ordered list allSites
 * holds every known host, and the set enabledSites holds the hosts that bypass the VPN. Both are
 * written to exceptions.bin as the keys all_sites and sites. Each add, toggle or removal changes
 * memory first, then calls PersistSites, and undoes the change if saving fails. StartTunnel reads
 * the saved enabled sites, resolves them, and keeps the config and addresses in fields so that
 * RestartTunnel can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BravaRo {
    sealed partial class MainWindow : Form {
        /// <summary>
        /// Rebuilds the page from scratch, so it can be called again without duplicating controls.
        /// </summary>
        void InitExceptionsUi(FlowLayoutPanel page) {
            page.Controls.Clear();
            exceptionsUi = page;
            Dictionary<string, object> stored = Data.Load("exceptions.bin");
            string activeText = Data.Text(stored, "sites");
            string knownText = Data.Text(stored, "all_sites");
            try {
                // When all_sites is empty, the full list starts from the active list, so a store
                // holding only sites still shows its hosts.
                allSites = SiteExceptions.Parse(knownText.Length == 0 ? activeText : knownText);
                enabledSites = new HashSet<string>(SiteExceptions.Parse(activeText));
                // Appends any enabled host missing from the full list, so every enabled host gets
                // a row and is written back by PersistSites, which filters enabled hosts through
                // allSites.
                foreach (string host in enabledSites) if (!allSites.Contains(host)) allSites.Add(host);
            } catch { allSites.Clear(); enabledSites.Clear(); }
            AddLabel(page, "Сайты", 21, ForeColor, 48);
            // The button flips exclusionsExpanded, shows or hides the help label to match, and
            // swaps the arrow so it points the right way.
            exclusionsHelpButton = Button(page, "Что такое исключения из VPN?  ▾", 470, delegate {
                exclusionsExpanded = !exclusionsExpanded;
                exclusionsHelp.Visible = exclusionsExpanded;
                exclusionsHelpButton.Text = "Что такое исключения из VPN?  " + (exclusionsExpanded ? "▴" : "▾");
            }, false);
            exclusionsHelp = AddLabel(page,
                "Выбранные сайты работают через обычное подключение, даже когда VPN включён. Если сайт тормозит или не открывается, попробуй добавить его в исключения.\n\n" +
                "Переключатель включён — напрямую. Выключен — через VPN. Изменения сохраняются сразу и применяются после переподключения.\n\n" +
                "В Windows здесь поддерживаются сайты. Исключения отдельных приложений пока недоступны. Поддомены добавляй отдельно; сайты с общим IP-адресом могут обходить VPN вместе.",
                11, muted, 245);
            // The help starts hidden, matching the down arrow the button is created with.
            exclusionsHelp.Visible = false;
            AddLabel(page, "Адрес сайта, например example.com", 11, muted, 30);
            siteInput = new TextBox { Width = 470, Height = 32, BackColor = Color.FromArgb(27, 37, 31), ForeColor = ForeColor, Font = new Font("Segoe UI", 12), AccessibleName = "Адрес сайта, например example.com" };
            page.Controls.Add(siteInput);
            Button(page, "Добавить сайт", 470, delegate { AddExcludedSite(siteInput.Text); }, false);
            // Height 1 with AutoSize lets the container grow to fit whatever rows RenderSites
            // adds.
            siteRows = new FlowLayoutPanel { Width = 470, Height = 1, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = bg };
            page.Controls.Add(siteRows);
            exclusionsNotice = AddLabel(page, "Изменения применятся при следующем подключении VPN.", 11, muted, 70);
            AddLabel(page, "VPN не защищает трафик исключений. Список хранится только на этом компьютере. Для обхода всего приложения эта версия Windows не подходит.", 10, muted, 75);
            RenderSites();
        }
        /// <summary>
        /// Returns false instead of throwing, so each caller can undo its in-memory change. The
        /// notice asks for a reconnect only when a tunnel is wanted or running.
        /// </summary>
        bool PersistSites() {
            try {
                var activeOnly = new List<string>();
                // Enabled hosts are collected in allSites order, because the HashSet keeps no
                // order of its own.
                foreach (string host in allSites) if (enabledSites.Contains(host)) activeOnly.Add(host);
                Data.Save("exceptions.bin", new { sites = string.Join(Environment.NewLine, activeOnly), all_sites = string.Join(Environment.NewLine, allSites) });
                exclusionsNotice.Text = "Сохранено. " + (wanted || tunnel.Running ? "Отключи VPN и включи снова, чтобы применить изменения." : "Изменения применятся при следующем подключении VPN.");
                PaintDesktopState();
                return true;
            } catch (Exception e) { exclusionsNotice.Text = Data.TestMode ? e.ToString() : Friendly(e); return false; }
        }
        /// <summary>
        /// The input must parse to exactly one host. A duplicate only sets a notice, and a new host
        /// starts enabled.
        /// </summary>
        void AddExcludedSite(string value) {
            try {
                var parsed = SiteExceptions.Parse(value);
                if (parsed.Count != 1) throw new Exception("Введи один адрес сайта, например example.com.");
                string host = parsed[0];
                if (allSites.Contains(host)) { exclusionsNotice.Text = "Этот сайт уже есть в списке."; return; }
                // The limit is checked before adding, so with 20 hosts already listed the 21st is
                // rejected.
                if (allSites.Count >= 20) throw new Exception("Можно добавить до 20 сайтов.");
                allSites.Add(host); enabledSites.Add(host);
                // If saving fails, the host is taken out of both collections, leaving memory
                // matching the file.
                if (!PersistSites()) { allSites.Remove(host); enabledSites.Remove(host); return; }
                // The input is cleared and the rows are redrawn only after a successful save.
                siteInput.Clear(); RenderSites();
            } catch (Exception e) { exclusionsNotice.Text = Friendly(e); }
        }
        void RenderSites() {
            while (siteRows.Controls.Count > 0) siteRows.Controls[0].Dispose();
            if (allSites.Count == 0) { AddLabel(siteRows, "Исключений пока нет. Добавь адрес сайта выше.", 11, muted, 65); return; }
            foreach (string item in allSites) {
                string host = item;
                DesktopPanel row = new DesktopPanel { Card = true, BackColor = Color.FromArgb(25, 36, 29), Width = 470, Height = 85, Margin = new Padding(0, 5, 0, 5) };
                siteRows.Controls.Add(row);
                Label name = DesktopLabel(row, host, 13, ForeColor); name.SetBounds(16, 10, 260, 29);
                Label hint = DesktopLabel(row, enabledSites.Contains(host) ? "Напрямую" : "Через VPN", 10, enabledSites.Contains(host) ? lime : muted);
                hint.SetBounds(16, 43, 250, 25);
                RecoverySwitch toggle = new RecoverySwitch { Width = 72, Height = 40, Location = new Point(307, 22), Checked = enabledSites.Contains(host), AccessibleName = host + ": исключить из VPN" };
                row.Controls.Add(toggle);
                // Guards against re-entry: setting toggle.Checked back after a failed save raises
                // CheckedChanged again, and that second event must be ignored.
                bool reverting = false;
                toggle.CheckedChanged += delegate {
                    if (reverting) return;
                    bool included = toggle.Checked;
                    if (included) enabledSites.Add(host); else enabledSites.Remove(host);
                    // On a failed save, the set and the switch are both put back, and the hint
                    // keeps its old text.
                    if (!PersistSites()) {
                        if (included) enabledSites.Remove(host); else enabledSites.Add(host);
                        reverting = true; toggle.Checked = !included; reverting = false;
                        return;
                    }
                    hint.Text = included ? "Напрямую" : "Через VPN";
                    hint.ForeColor = included ? lime : muted;
                };
                Button remove = Button(row, "×", 48, delegate {
                    // The old index lets a failed save reinsert the host where it was. Remove's
                    // return value tells whether the host was enabled.
                    int oldIndex = allSites.IndexOf(host);
                    bool wasEnabled = enabledSites.Remove(host);
                    allSites.Remove(host);
                    if (!PersistSites()) {
                        allSites.Insert(oldIndex, host);
                        if (wasEnabled) enabledSites.Add(host);
                        return;
                    }
                    // The rows are redrawn only on success, so the removed row disappears and an
                    // emptied list shows its placeholder.
                    RenderSites();
                }, false);
                remove.SetBounds(402, 22, 48, 40);
                remove.AccessibleName = "Удалить " + host;
            }
        }
        /// <summary>
        /// A self-check that throws on the first mismatch. It wipes the stored list, opens page 6,
        /// toggles the help twice, adds example.com, switches it off, then reads the file back.
        /// </summary>
        void ExceptionsSmoke() {
            allSites.Clear(); enabledSites.Clear(); PersistSites(); RenderSites();
            ShowDesktopPage(6);
            exclusionsHelpButton.PerformClick();
            if (!exclusionsHelp.Visible) throw new Exception("Exclusions help did not expand");
            exclusionsHelpButton.PerformClick();
            if (exclusionsHelp.Visible) throw new Exception("Exclusions help did not collapse");
            AddExcludedSite("example.com");
            if (!enabledSites.Contains("example.com")) throw new Exception("Exclusion not saved");
            Control row = siteRows.Controls[0];
            // Setting Checked raises the row's CheckedChanged handler, which saves the change.
            // That save is what the file checks below test.
            foreach (Control child in row.Controls) if (child is RecoverySwitch) ((RecoverySwitch)child).Checked = false;
            if (SiteExceptions.Parse(Data.Text(Data.Load("exceptions.bin"), "sites")).Contains("example.com"))
                throw new Exception("Disabled site stayed excluded: row=" + row.GetType().Name + ", children=" + row.Controls.Count + ", notice=" + exclusionsNotice.Text);
            // This checks the raw all_sites text for a substring, not a parsed list of hosts.
            if (!Data.Text(Data.Load("exceptions.bin"), "all_sites").Contains("example.com")) throw new Exception("Disabled site lost");
        }
        void OpenUpdateClick () { OpenUpdate(); }
        /// <summary>
        /// Owner-draws each tab: the selected one gets the darker fill and lime text, and the
        /// others get the background colour and muted text.
        /// </summary>
        void DrawTab (object sender, DrawItemEventArgs e) {
            // A negative index means there is no item to draw.
            if (e.Index < 0) return;
            bool active = e.Index == pages.SelectedIndex;
            using (SolidBrush brush = new SolidBrush(active ? Color.FromArgb(27, 37, 31) : bg)) e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, pages.TabPages[e.Index].Text, pages.Font, e.Bounds, active ? lime : muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        Task CheckUpdatesNow () { return CheckUpdates(true); }
        void SaveDailyUpdates (object s, EventArgs e) { Data.Save("update-setting.bin", new { value = dailyUpdates.Checked ? "on" : "off" }); }
        /// <summary>
        /// On the first page, Enter presses connect when the session is valid and login otherwise.
        /// Other pages have no default button.
        /// </summary>
        void UpdateAcceptButton (object s, EventArgs e) { AcceptButton = pages.SelectedIndex == 0 ? (api.ValidSession() ? connect : login) : null; }
        Task SignIn () { return Authenticate(false); }
        Task Register () { return Authenticate(true); }
        static void OpenPasswordRecovery () { Open("https://entry.vpn-service.example/api/v1/password/recovery"); }
        Task ToggleClick () { return Toggle(); }
        void ShowAccount (object s, EventArgs e) { pages.SelectedIndex = 1; }
        Task InspectServerClick () { return InspectServer(); }
        Task MeasureSpeedClick () { return MeasureSpeed(); }
        Task DiagnoseClick () { return Diagnose(); }
        /// <summary>
        /// A clipboard failure is reported in the status line rather than thrown.
        /// </summary>
        void CopyReport () {
            try { Clipboard.SetText(DiagnosticJournal.Report()); status.Text = "Отчёт скопирован. Вставь его в сообщение поддержке."; }
            catch { status.Text = "Не удалось скопировать отчёт. Попробуй ещё раз."; }
        }
        /// <summary>
        /// Devices are refreshed only after the subscription refresh has finished.
        /// </summary>
        async Task RefreshSubscription () {
            await Perform(RefreshSession, "Данные подписки обновлены.");
            await RefreshDevices();
        }
        void RenewClick () { RenewCurrent(); }
        static void OpenPlans () { Open("https://www.vpn-service.example/#plans"); }
        async Task SignOut () {
            await Perform(SignOutNow, "Вы вышли из аккаунта.");
            // Returns to the first page only if the session really ended.
            if (!api.ValidSession()) pages.SelectedIndex = 0;
        }
        void SaveAlerts (object s, EventArgs e) {
            Data.Save("alerts.bin", new { value = alerts.Checked ? "on" : "off" });
            // Resets the failure counter and incident flag, so the new setting starts with a clean
            // count.
            failedChecks = 0; alertIncident = false;
        }
        void SaveAutoRecover (object s, EventArgs e) {
            Data.Save("recovery.bin", new { value = autoRecover.Checked ? "on" : "off" });
            recovery.Reset();
        }
        void SaveStartupClick () { SaveStartup(); }
        static void ContactSupport () { Open("mailto:support@vpn-service.example"); }
        void SaveExceptionsClick () { SaveExceptions(); }
        /// <summary>
        /// async void fits the timer's event signature, so the tick does not wait for Background to
        /// finish.
        /// </summary>
        async void PollTick (object s, EventArgs e) { await Background(); }
        /// <summary>
        /// Stops the tunnel and refreshes the session first. Then it restarts polling, checks for
        /// updates quietly, and loads devices only when signed in.
        /// </summary>
        async void Resume (object s, EventArgs e) {
            await Perform(StopAndRefresh, "Готов к подключению.");
            timer.Start();
            await CheckUpdates(false);
            if (api.ValidSession()) await RefreshDevices();
        }
        void RefreshSession () { api.Refresh(); }
        /// <summary>
        /// wanted is cleared before the tunnel stops, so RestartTunnel will not bring it back.
        /// </summary>
        void SignOutNow () {
            wanted = false;
            recovery.Reset();
            tunnel.Stop();
            api.Logout();
        }
        void StopAndRefresh () {
            tunnel.Stop();
            if (api.ValidSession()) api.Refresh();
        }
        static Dictionary<string, object> FetchUpdate () { return AppUpdates.Fetch(); }
        void Disconnect () { tunnel.Stop(); }
        /// <summary>
        /// Runs the checks in order: network safety, installed component, refreshed session with an
        /// active subscription, then a per-device config. Only after every check passes does it set
        /// wanted and start the tunnel.
        /// </summary>
        void StartTunnel () {
            NetworkSafety.Check();
            if (!tunnel.Available) throw new Exception("Запусти «Установить Енот» из папки программы: нужен компонент VPN.");
            api.Refresh();
            Dictionary<string, object> subscription = Data.Child(api.Session, "subscription");
            if (!Data.Flag(subscription, "active")) throw new Exception("Выбери и оплати подписку на сайте, затем нажми «Обновить подписку».");
            Dictionary<string, object> config = api.Request("vpn/config", new { device_id = Data.DeviceId() }, true);
            NameThisComputer();
            // The config must name country nl, match this device, and expire after now. An
            // expires_at equal to Data.Now counts as already expired.
            if (Data.Text(config, "country") != "nl" || Data.Text(config, "device_id") != Data.DeviceId() || Data.Number(config, "expires_at") <= Data.Now)
                throw new Exception("Сервер не подтвердил доступ устройства.");
            // Sites are read from the saved file, not from memory. Changes made while connected
            // apply only at the next StartTunnel.
            List<string> sites = SiteExceptions.Parse(Data.Text(Data.Load("exceptions.bin"), "sites"));
            List<IPAddress> excluded = SiteExceptions.Resolve(sites);
            vpnExpiry = Data.Number(config, "expires_at");
            recoveryConfig = Data.Text(config, "config");
            // RestartTunnel reuses these stored addresses without resolving the hosts again.
            recoveryExcluded = excluded;
            Configuration.Validate(recoveryConfig);
            wanted = true;
            recovery.Reset();
            try { tunnel.Start(recoveryConfig, excluded); DiagnosticJournal.Event("tunnel_started"); }
            catch { retryAt = LinkClock.Now + recovery.FailedDelay(); throw; }
        }
        Dictionary<string, object> LoadDevices () { return api.Request("vpn/devices", null, true); }
        void StopTunnel () { tunnel.Stop(); }
        /// <summary>
        /// Always stops the tunnel, and restarts it with the stored config only if a connection is
        /// still wanted.
        /// </summary>
        void RestartTunnel () {
            tunnel.Stop();
            if (!wanted) return;
            NetworkSafety.Check();
            tunnel.Start(recoveryConfig, recoveryExcluded);
            // wanted may have been cleared while Start was running. In that case the tunnel that
            // was just started is stopped again.
            if (!wanted) tunnel.Stop();
        }
    }
}
