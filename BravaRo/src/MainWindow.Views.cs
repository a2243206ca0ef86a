/*
 * Builds the window's controls and keeps them in step with the session, the busy, recovering and
 * wanted flags and the tunnel state. Small helpers create pages, labels, inputs and buttons.
 * UpdateView recomputes texts, visibility and enabled states after each change. Actions such as
 * inspecting a server or refreshing, renaming and removing devices set busy, run API requests
 * through Task.Run, then clear busy in finally and call UpdateView again. Device rows are kept in
 * deviceRows, parallel to the deviceList items. Preview and DesktopSmoke swap api.Session and
 * other fields to render screenshots or check states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace BravaRo {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// Creates a tab, adds it to pages and returns the panel inside it. The panel flows
        /// top-down without wrapping and scrolls, so controls added by callers stack vertically in
        /// order.
        /// </summary>
        private FlowLayoutPanel Page(string title) {
            var tab = new System.Windows.Forms.TabPage(title) { BackColor = bg, ForeColor = this.ForeColor };
            pages.TabPages.Add(tab);
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(12, 16, 8, 12) };
            tab.Controls.Add(panel);
            return panel;
        }

        /// <summary>
        /// Any size of 16 or more becomes an 18-point semibold font. Smaller sizes are raised to at
        /// least 11: a request for 17 gives 18 semibold, and 10 gives 11 regular.
        /// </summary>
        private Label AddLabel(Control parent, string text, int size, Color color, int height) {
            var label = new Label { Text = text, Width = 470, Height = height, Font = new Font(size >= 16 ? "Segoe UI Semibold" : "Segoe UI", size >= 16 ? 18 : Math.Max(11, size)), ForeColor = color, Margin = new Padding(0, 4, 0, 6) };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// When secret is true, the system password character masks the typed text. The box is
        /// added to parent before it is returned.
        /// </summary>
        private TextBox Input(Control parent, bool secret) {
            var box = new TextBox { Width = 470, UseSystemPasswordChar = secret, BackColor = Color.FromArgb(27, 37, 31), Font = new Font("Segoe UI", 12), ForeColor = this.ForeColor, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 0, 10) };
            parent.Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Each click starts action again without waiting for an earlier run to finish. Repeat
        /// clicks are held off only because UpdateView disables buttons while busy is set.
        /// </summary>
        private Button Button(Control parent, string text, int width, System.Func<System.Threading.Tasks.Task> action, bool primary = false) {
            var b = new CalbevanButton { Text = text, Width = width, Height = 44, Primary = primary, Margin = new Padding(0, 4, 10, 4) };
            b.Click += async (s, e) => await action();
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Wraps a synchronous action in an already completed Task, so both overloads share one
        /// click path.
        /// </summary>
        private Button Button(Control parent, string text, int width, System.Action action, bool primary = false) {
            return Button(parent, text, width, () => { action(); return System.Threading.Tasks.Task.FromResult(0); }, primary);
        }

        /// <summary>
        /// Recomputes the visible state from scratch, so it is called after every change to the
        /// session, busy, recovering, wanted or the tunnel. The order inside does not matter,
        /// except that the enabled flags must be set before PaintDesktopState runs.
        /// </summary>
        private void UpdateView() {
            bool signed = api.ValidSession();
            account.Text = signed ? "Аккаунт: " + Data.Text(Data.Child(api.Session, "user"), "email") : "Войди или создай аккаунт";
            var subscriptionData = Data.Child(api.Session, "subscription");
            long expires = Data.Number(subscriptionData, "expires_at");
            // The expiry line needs a signed session, the active flag and an expiry in the future.
            // For example, expires = Now + 86400 shows the local date plus the remaining time. An
            // active flag with a past expiry falls back to the notice that a subscription is
            // needed.
            subscription.Text = signed && Data.Flag(subscriptionData, "active") && expires > Data.Now ? "Подписка до " + DateTimeOffset.FromUnixTimeSeconds(expires).LocalDateTime.ToString("dd.MM.yyyy HH:mm") + "\n" + SubscriptionView.Remaining(expires, Data.Now) + " · до " + Data.Number(Data.Child(api.Session, "plan"), "device_limit") + " устройств" : "Для подключения нужна активная подписка.";
            loginGroup.Visible = !signed;
            // On the first tab, Enter triggers connect when signed in and login otherwise. Other
            // tabs have no accept button.
            AcceptButton = pages.SelectedIndex == 0 ? (signed ? connect : login) : null;
            foreach (Control control in connectionControls) control.Visible = signed;
            subscriptionSummary.Text = signed ? (Data.Flag(subscriptionData, "active") && expires > Data.Now ? "Подписка · " + SubscriptionView.Remaining(expires, Data.Now) : "Подписка не активна · выбери тариф") : "Войди, чтобы подключить VPN";
            login.Enabled = register.Enabled = !busy;
            email.Enabled = password.Enabled = !busy;
            // While recovering, connect stays enabled even though busy is set, so a reconnect can
            // be stopped (DesktopSmoke checks this). Running or wanted also keeps it clickable
            // after sign-out, so a live tunnel can still be stopped.
            connect.Enabled = (!busy || recovering) && (signed || tunnel.Running || wanted);
            refresh.Enabled = logout.Enabled = signed && !busy;
            serverChoice.Enabled = !busy && !tunnel.Running;
            serverRefresh.Enabled = signed && !busy;
            speed.Enabled = signed && !busy && tunnel.Running;
            diagnose.Enabled = !busy;
            UpdateDevicesView(signed);
            // The label follows tunnel.Running or wanted, so a connection that is requested but
            // not yet up already offers to disconnect.
            connect.Text = tunnel.Running || wanted ? "Отключить VPN" : "Подключить VPN";
            saveExceptions.Enabled = !busy;
            exceptions.Enabled = !busy;
            startup.Enabled = saveStartup.Enabled = !busy;
            // Clears any old speed result whenever the tunnel is down, so figures never outlive a
            // connection.
            if (!tunnel.Running) speedResult.Text = "Подключи VPN, затем нажми «Проверить скорость».";
            PaintDesktopState();
        }

        /// <summary>
        /// Writes the setting, then reads it back. A mismatch is turned into an exception, so the
        /// failure reaches the same Friendly message path as a write error.
        /// </summary>
        private void SaveStartup() {
            if (busy) return;
            try {
                StartupSetting.Save(startup.Checked);
                if (StartupSetting.Enabled() != startup.Checked) throw new Exception("Windows не подтвердила настройку автозапуска.");
                startupMessage.Text = startup.Checked ? "Сохранено. Енот откроется после следующего входа в Windows." : "Автозапуск выключен. Енота можно открыть ярлыком на рабочем столе.";
            } catch (Exception error) { startupMessage.Text = Friendly(error); }
        }

        /// <summary>
        /// The banner row is 42 pixels only when there is a newer release and no inbox control.
        /// When an inbox exists, the update is shown through PaintInbox instead and the banner
        /// stays hidden.
        /// </summary>
        private void PaintUpdate() {
            bool has = release != null && AppUpdates.Newer(release);
            updateBanner.Visible = inbox != null ? false : has;
            root.RowStyles[2].Height = inbox == null && has ? 42 : 0;
            if (has) {
                updateBanner.Text = "Новая версия " + Data.Text(release, "version_name") + " — обновить";
                updateState.Text = "Доступна версия " + Data.Text(release, "version_name") + ". Открой «Сообщения», чтобы скачать установщик.";
            }
            PaintInbox();
        }

        /// <summary>
        /// Does nothing unless a newer release is known. Otherwise it shows the instructions before
        /// opening the download page.
        /// </summary>
        private void OpenUpdate() {
            if (release == null || !AppUpdates.Newer(release)) return;
            MessageBox.Show("Откроется сайт Енота. Нажми «Скачать приложение для Windows», закрой Енота и запусти новый установщик. Удалять приложение не нужно: аккаунт и настройки сохранятся.", "Обновление Енот VPN", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Open("https://www.tunnel-app.example/#download-windows");
        }

        /// <summary>
        /// Parses the text, joins the sites one per line, stores them and writes the normalized
        /// list back into the box, so the user sees exactly what was saved. Zero sites gets its own
        /// message. Parse or save errors go to Friendly.
        /// </summary>
        void SaveExceptions() {
            if (busy) return;
            try {
                var sites = SiteExceptions.Parse(exceptions.Text);
                string normalized = string.Join(Environment.NewLine, sites);
                Data.Save("exceptions.bin", new { sites = normalized });
                exceptions.Text = normalized;
                exceptionMessage.Text = sites.Count == 0 ? "Список очищен. Переподключи VPN: все сайты будут идти через него." : "Сохранено сайтов: " + sites.Count + ". Переподключи VPN, чтобы применить список.";
            } catch (Exception error) { exceptionMessage.Text = Friendly(error); }
        }

        /// <summary>
        /// A missing key and a null value both give the "no data" text. Otherwise the value is
        /// formatted in ru-RU with at most one decimal and a comma separator: 12.5 becomes "12,5"
        /// and 40 becomes "40".
        /// </summary>
        static string Metric(Dictionary<string, object> item, string key, string suffix) {
            object value;
            if (!item.TryGetValue(key, out value) || value == null) return "нет данных";
            return Convert.ToDouble(value).ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + suffix;
        }

        async System.Threading.Tasks.Task InspectServer() {
            string id = Data.Text(Data.Child(api.Session, "server"), "id");
            // Returns before busy is set, so no finally cleanup is needed on this path.
            if (id == "") { status.Text = "Сначала выбери сервер в списке."; return; }
            busy = true; speedResult.Text = "Запрашиваем характеристики..."; UpdateView();
            try {
                // Runs the request on the thread pool so the UI thread stays responsive. The await
                // resumes on the UI thread before controls are updated.
                var full = await System.Threading.Tasks.Task.Run(() => api.Request("vpn/servers-status", new Dictionary<string, string> { { "device_id", Data.DeviceId() } }, true));
                // Only the entry whose id matches the selected server is shown. The return inside
                // the loop still runs the finally block.
                foreach (object serverObject in (IEnumerable)full["servers"]) {
                    var server = Data.Obj(serverObject);
                    if (Data.Text(server, "id") != id) continue;
                    var metrics = Data.Obj(server["metrics"]);
                    speedResult.Text = "CPU: " + Metric(metrics, "cpu_usage", "%") + "\nОЗУ: " + Metric(metrics, "memory_usage", "%") + "\nDisk: " + Metric(metrics, "disk_usage", "%") + "\nLoad: " + Metric(metrics, "load_average", "");
                    status.Text = "Загрузка по CPU: " + Data.Text(server, "load_score") + "%.";
                    return;
                }
                // Reached only when no entry matches, so the catch shows the failure text.
                throw new Exception("Статус сервера не получен.");
            } catch (Exception error) { speedResult.Text = "Не удалось получить состояние сервера."; status.Text = Friendly(error); }
            finally { busy = false; UpdateView(); }
        }

        /// <summary>
        /// Checks are ordered by exception type first. Any other message of 400 or more characters
        /// is replaced by a generic text, and shorter messages are shown unchanged.
        /// </summary>
        static string Friendly(Exception e) {
            if (e is UnauthorizedAccessException) return "Нет прав на запуск VPN. Запусти Енота от имени администратора.";
            if (e is System.Net.WebException) return "Проверь интернет и повтори.";
            if (e is System.ComponentModel.Win32Exception) return "Windows не разрешила запуск VPN-компонента.";
            if (e.Message.Length >= 400) return "Не удалось выполнить действие. Обратись в поддержку.";
            return e.Message;
        }

        /// <summary>
        /// Only records that the network changed; no control is touched here.
        /// </summary>
        private void NetworkChanged(object sender, EventArgs e) { networkDirty = true; }

        /// <summary>
        /// The balloon is shown only when alerts are checked and the tray icon exists, with a 7000
        /// ms timeout.
        /// </summary>
        void VpnNotice(string title, string message) {
            if (alerts.Checked && alertIcon != null) alertIcon.ShowBalloonTip(7000, title, message, ToolTipIcon.Info);
        }

        /// <summary>
        /// Refuses to close while an action runs. Otherwise it unhooks the network handler and
        /// clears wanted, cancels the health check and resets recovery. It then sets closing and
        /// stops the timer before stopping the tunnel. If stopping fails, the close is cancelled,
        /// and closing and the timer are restored so the window keeps working with the error shown.
        /// </summary>
        void OnClose(object sender, FormClosingEventArgs e) {
            if (busy) { e.Cancel = true; status.Text = "Дождись завершения действия, затем закрой программу."; return; }
            DiagnosticJournal.Event("service_stopped");
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= NetworkChanged;
            wanted = false;
            CancelHealth();
            recovery.Reset();
            closing = true; timer.Stop(); try { tunnel.Stop(); if (alertIcon != null) alertIcon.Dispose(); } catch (Exception error) { e.Cancel = true; closing = false; timer.Start(); status.Text = Friendly(error); }
        }

        /// <summary>
        /// The current state is always saved to path. The extra screenshots are made only in test
        /// mode, each named from path without its extension plus a suffix.
        /// </summary>
        public void Preview(string path) {
            SavePreview(path);
            if (!Data.TestMode) return;
            var original = api.Session;
            try {
                // A signed-in session whose subscription ends 23 days and 120 seconds from now, so
                // the remaining time shows about 23 days.
                api.Session = Data.Json.Deserialize<Dictionary<string, object>>(Data.Json.Serialize(new { token = new string('p', 43), token_expires_at = Data.Now + 86400L, user = new { id = "preview", email = "example@mail.ru" }, subscription = new { active = true, expires_at = Data.Now + 23L * 86400L + 120L }, plan = new { id = "three", device_limit = 3 } }));
                UpdateView(); Application.DoEvents();
                string signed = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                SavePreview(signed + "-signed-in.png");
                var signedOriginal = api.Session;
                api.Session = Data.Json.Deserialize<Dictionary<string, object>>(Data.Json.Serialize(new { token = new string('p', 43), token_expires_at = Data.Now + 86400L, user = new { id = "preview", email = "example@mail.ru" }, subscription = new { active = false, expires_at = 0 }, plan = new { id = "one", device_limit = 1 } }));
                UpdateView(); Application.DoEvents();
                SavePreview(signed + "-no-subscription.png");
                api.Session = signedOriginal; UpdateView();
                // deviceAccount matches the session user id "preview", so UpdateDevicesView keeps
                // these two empty rows instead of clearing them.
                deviceAccount = "preview"; deviceRows.Add(new Dictionary<string, object>()); deviceRows.Add(new Dictionary<string, object>());
                previewConnected = true; status.Text = ""; UpdateView(); Application.DoEvents();
                SavePreview(signed + "-connected.png");
                // Captures a compact 980×660 layout, then returns to 1120×760.
                ClientSize = new System.Drawing.Size(980, 660); Application.DoEvents();
                SavePreview(signed + "-compact.png"); ClientSize = new System.Drawing.Size(1120, 760);
                previewConnected = false;
                var updateOriginal = release;
                release = new Dictionary<string, object> { { "version_name", "0.99.0" } };
                PaintUpdate(); Application.DoEvents();
                SavePreview(signed + "-update.png");
                previewConnected = true; inbox.PerformClick(); Application.DoEvents();
                SavePreview(signed + "-messages.png"); inboxClose.PerformClick();
                previewConnected = false; release = updateOriginal; PaintUpdate();
                ShowDesktopPage(1); Application.DoEvents(); SavePreview(signed + "-subscription.png");
                ShowDesktopPage(2); Application.DoEvents(); SavePreview(signed + "-devices.png");
                ShowDesktopPage(6); AddExcludedSite("example.com"); AddExcludedSite("example.org"); Application.DoEvents();
                SavePreview(signed + "-exclusions.png");
                exclusionsHelpButton.PerformClick(); Application.DoEvents();
                SavePreview(signed + "-exclusions-help.png");
                ShowDesktopPage(4); Application.DoEvents(); SavePreview(signed + "-help.png");
                ShowDesktopPage(3);
                // An empty session renders the logged-out login view. The finally block restores
                // the real session, the connection preview and the first page even if a capture
                // fails.
                api.Session = Data.Obj(null); UpdateView(); Application.DoEvents();
                SavePreview(signed + "-login.png");
            } finally { api.Session = original; previewConnected = false; ShowDesktopPage(0); UpdateView(); }
        }

        /// <summary>
        /// Renders the whole form into a bitmap. When the inbox panel is visible, it is rendered
        /// separately and drawn over the image at its Left/Top, then the result is saved to path.
        /// </summary>
        void SavePreview(string path) {
            using (var image = new Bitmap(Width, Height)) {
                DrawToBitmap(image, new Rectangle(0, 0, Width, Height));
                if (inboxPanel != null && inboxPanel.Visible) using (var floating = new Bitmap(inboxPanel.Width, inboxPanel.Height)) { inboxPanel.DrawToBitmap(floating, new Rectangle(0, 0, floating.Width, floating.Height)); using (var graphics = Graphics.FromImage(image)) graphics.DrawImageUnscaled(floating, inboxPanel.Left, inboxPanel.Top); }
                image.Save(path);
            }
        }

        /// <summary>
        /// Walks the home screen through the logged-out, no-subscription, connected and recovering
        /// states and throws on the first mismatch. It also checks the update badge and repeated
        /// resizing. api.Session is restored after the first block only if no check throws there.
        /// </summary>
        public void DesktopSmoke() {
            var stored = api.Session;
            api.Session = Data.Obj(null); UpdateView(); ShowDesktopPage(0);
            if (!((PowerButton)connect).AccessMode || country.Visible || mascot.Image != ticketMascot) throw new Exception("Logged-out home does not match access design.");
            connect.PerformClick(); Application.DoEvents();
            if (desktopPage != 3 || !loginGroup.Visible || !password.UseSystemPasswordChar || wanted) throw new Exception("Logged-out action did not open masked login directly.");
            // A session with an inactive subscription and no plan, so the connect button must lead
            // to the tariffs page (page 1) and must not set wanted.
            api.Session = Data.Json.Deserialize<Dictionary<string, object>>(Data.Json.Serialize(new { token = new string('p', 43), token_expires_at = Data.Now + 86400L, user = new { id = "preview" }, subscription = new { active = false, expires_at = 0 } }));
            UpdateView(); ShowDesktopPage(0);
            if (!NeedsSubscription() || !((PowerButton)connect).NeedsSubscription || ticketMascot == null || mascot.Image != ticketMascot) throw new Exception("No-subscription state not presented correctly.");
            connect.PerformClick(); Application.DoEvents();
            if (desktopPage != 1 || wanted) throw new Exception("Tariff action attempted VPN connection.");
            previewConnected = true; PaintDesktopState();
            if (NeedsSubscription() || ((PowerButton)connect).NeedsSubscription) throw new Exception("Active connection lost its disconnect control.");
            previewConnected = false;
            api.Session = stored; UpdateView();

            // Simulates a recovery in progress with a fresh cancellation source. A manual stop
            // must clear wanted, cancel that source and change healthGeneration, so a late health
            // result cannot act.
            var generation = healthGeneration;
            var cancellation = new System.Threading.CancellationTokenSource();
            healthCancellation = cancellation;
            wanted = true; busy = true; recovering = true;
            ShowDesktopPage(0); UpdateView();
            if (!connect.Enabled) throw new Exception("Recovery disabled the stop button.");
            connect.PerformClick(); Application.DoEvents();
            if (wanted || !cancellation.IsCancellationRequested || healthGeneration == generation) throw new Exception("Manual stop retained a stale health result.");
            busy = false; recovering = false;
            cancellation.Dispose(); UpdateView();
            ExceptionsSmoke();
            for (int i = 0; i < 7; i++) { ShowDesktopPage(i); Application.DoEvents(); }
            ShowDesktopPage(0);
            var updateOriginal = release;
            release = new Dictionary<string, object> { { "version_name", "0.99.0" } };
            PaintUpdate();
            if (!inbox.HasUpdate) throw new Exception("New update badge missing.");
            inbox.PerformClick(); Application.DoEvents();
            if (!inboxPanel.Visible || AcceptButton != inboxAction) throw new Exception("Inbox did not receive keyboard focus.");
            inboxClose.PerformClick();
            // A release that must count as not newer: the badge and the inbox panel must both
            // disappear.
            release = new Dictionary<string, object> { { "version_name", "0.7.6" } };
            PaintUpdate();
            if (inbox.HasUpdate || inboxPanel.Visible) throw new Exception("Current release incorrectly shown as a new update.");
            release = updateOriginal; PaintUpdate();
            // Ten cycles of minimize, restore, maximize toggling and resizing, with events pumped
            // after each step.
            for (int i = 0; i < 10; i++) {
                WindowState = FormWindowState.Minimized; Application.DoEvents();
                WindowState = FormWindowState.Normal; Application.DoEvents();
                MaximizeDesktop(); Application.DoEvents(); MaximizeDesktop(); Application.DoEvents();
                ClientSize = new System.Drawing.Size(980, 660); Application.DoEvents();
                ClientSize = new System.Drawing.Size(1120, 760); Application.DoEvents();
            }
        }

        /// <summary>
        /// Opens the address through the shell. Any failure shows a message asking the user to open
        /// the site by hand.
        /// </summary>
        static void Open(string url) {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("Открой сайт www.tunnel-app.example в браузере."); }
        }

        void InitDevices(Control parent) {
            AddLabel(parent, "Подключённые устройства", 17, ForeColor, 42);
            deviceUsage = AddLabel(parent, "Занятые места: обнови список устройств.", 11, muted, 60);
            deviceList = new ListBox { Width = 470, Height = 150, BackColor = Color.FromArgb(26, 34, 29), ForeColor = ForeColor, HorizontalScrollbar = true };
            parent.Controls.Add(deviceList);
            // Selection changes re-evaluate the remove and rename buttons, because their labels
            // and enabled states depend on the selected row's blocked flag.
            deviceList.SelectedIndexChanged += (s, e) => UpdateDevicesView(api.ValidSession());
            refreshDevices = Button(parent, "Обновить список устройств", 470, () => RefreshDevices(), false);
            renameDevice = Button(parent, "Переименовать выбранное устройство", 470, () => RenameDevice(), false);
            removeDevice = Button(parent, "Отключить выбранное устройство", 470, () => RemoveDevice(), false);
            AddLabel(parent, "Список показывает занятые места и заблокированные устройства. Отозванный доступ можно вернуть кнопкой «Восстановить доступ». Повторный вход не снимает блокировку.", 10, muted, 95);
            // Selecting tab index 1 reloads the device list each time.
            pages.SelectedIndexChanged += async (s, e) => { if (pages.SelectedIndex == 1) await RefreshDevices(); };
        }

        /// <summary>
        /// Rebuilds deviceRows and deviceList together, so the index of a list item is also its row
        /// index.
        /// </summary>
        async System.Threading.Tasks.Task RefreshDevices() {
            busy = true; status.Text = "Получаем список устройств..."; UpdateView();
            try {
                var data = await System.Threading.Tasks.Task.Run(() => api.Request("vpn/devices", null, true));
                // Remembers the selected device id before clearing, so the same device is selected
                // again after the reload.
                var oldId = SelectedDevice() == null ? "" : Data.Text(SelectedDevice(), "device_id");
                // deviceAccount records whose devices these are. UpdateDevicesView clears the list
                // if a different user signs in.
                deviceRows.Clear(); deviceList.Items.Clear(); deviceAccount = Data.Text(Data.Child(api.Session, "user"), "id");
                var organization = Data.Child(data, "organization");
                // A seat maximum of 0 or less is shown as "owner only". blocked counts blocked
                // devices for the summary below.
                long seats = Data.Number(Data.Child(organization, "admin_seats"), "max"), blocked = 0;
                if (organization.ContainsKey("name")) deviceUsage.Text = "Организация: " + Data.Text(organization, "name") + "\r\nАдминистраторы: " + (seats > 0 ? Data.Text(organization, "admin_count") + " из " + seats : "только владелец") + "\r\nДоставка писем помогает подтвердить зачисление мест.";
                foreach (object raw in (IEnumerable)data["devices"]) {
                    var item = Data.Obj(raw);
                    // Each row is a copy of the server item whose blocked value is replaced by the
                    // evaluated flag.
                    var row = new Dictionary<string, object>(item);
                    bool isBlocked = Data.Flag(item, "blocked");
                    blocked += isBlocked ? 1 : 0;
                    row["blocked"] = isBlocked;
                    string mine = Data.Text(item, "device_id") == Data.DeviceId() ? " · этот компьютер" : "";
                    // The second line shows the last login, then the last use. If there is no last
                    // use, it shows the last seen time, and if that is also missing, a note that
                    // the VPN never ran.
                    deviceList.Items.Add((isBlocked ? "Заблокировано · " : "") + Data.Text(item, "os") + mine + "\r\nВход " + (item.ContainsKey("last_login_at") ? CalbevanApi.ShortTime(Data.Number(item, "last_login_at")) : "не записан") + " · " + (item.ContainsKey("last_used_at") ? CalbevanApi.ShortTime(Data.Number(item, "last_used_at")) : (item.ContainsKey("last_seen_at") ? "работал " + CalbevanApi.ShortTime(Data.Number(item, "last_seen_at")) : "VPN не запускался")));
                    deviceRows.Add(row);
                    if (Data.Text(item, "device_id") == oldId) deviceList.SelectedIndex = deviceRows.Count - 1;
                }
                // count and limit fill the summary: 2 devices on a 3-seat plan with none blocked
                // gives "Подключено 2 из 3 мест."
                long count = Data.Number(data, "device_count"), limit = Data.Number(data, "device_limit");
                // The organization text set above stays in front. The organization name is
                // appended again only when some devices are blocked and the text does not already
                // start with "Организация:".
                deviceUsage.Text = (organization.ContainsKey("name") ? deviceUsage.Text + "\r\n" : "") + "Подключено " + count + " из " + limit + " мест" + (blocked > 0 ? ". Заблокированные устройства занимают место и не могут подключиться." : ".") + (blocked == 0 || deviceUsage.Text.StartsWith("Организация:") ? "" : "\r\nОрганизация: " + Data.Text(Data.Child(data, "organization"), "name"));
                status.Text = deviceRows.Count == 0 ? "Подключённых устройств пока нет." : "Устройства обновлены.";
            } catch (Exception error) { status.Text = Friendly(error); }
            finally { busy = false; UpdateView(); }
        }

        /// <summary>
        /// Returns early until InitDevices has built the controls.
        /// </summary>
        private void UpdateDevicesView(bool signed) {
            if (deviceUsage == null) return;
            string current = Data.Text(Data.Child(api.Session, "user"), "id");
            // Drops the cached rows on sign-out or when the signed-in user differs from the owner
            // of the list, so one account never sees another's devices.
            if (!signed || (deviceAccount != "" && deviceAccount != current)) { deviceRows.Clear(); deviceList.Items.Clear(); deviceAccount = ""; deviceUsage.Text = "Войди в аккаунт и обнови список устройств."; }
            var selected = SelectedDevice(); bool blocked = selected != null && Data.Flag(selected, "blocked");
            // One button revokes access or restores it, depending on whether the selected row is
            // blocked.
            removeDevice.Text = blocked ? "Восстановить доступ" : "Отозвать доступ выбранного устройства";
            refreshDevices.Enabled = signed && !busy;
            removeDevice.Enabled = signed && !busy && deviceRows.Count > 0;
            // Blocked devices cannot be renamed. Removing needs at least one row.
            renameDevice.Enabled = signed && !busy && deviceRows.Count > 0 && !blocked;
            deviceList.Enabled = !busy;
        }

        /// <summary>
        /// Returns null when nothing is selected or the index lies outside deviceRows, so the list
        /// and the rows cannot drift into a bad index.
        /// </summary>
        Dictionary<string, object> SelectedDevice() {
            return deviceList.SelectedIndex < 0 || deviceList.SelectedIndex >= deviceRows.Count ? null : deviceRows[deviceList.SelectedIndex];
        }

        async System.Threading.Tasks.Task RenameDevice() {
            var selected = SelectedDevice();
            if (selected == null) return;
            // Builds a modal dialog prefilled with the current name. Cancel or closing the dialog
            // returns without a request.
            using (var dialog = new Form()) {
                dialog.Text = "Название устройства"; dialog.Width = 430; dialog.Height = 165; dialog.StartPosition = FormStartPosition.CenterParent; dialog.BackColor = bg;
                AddLabel(dialog, "Как показывать это устройство", 11, ForeColor, 22);
                var box = Input(dialog, false); box.Width = 380; box.Left = 20; box.Top = 50; box.Text = Data.Text(selected, "name");
                Button ok = new Button { Text = "Сохранить", Width = 110, Left = 40, Top = 88, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Отмена", Width = 100, Left = 170, Top = 88, DialogResult = DialogResult.Cancel };
                dialog.Controls.Add(ok); dialog.Controls.Add(cancel); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The name is trimmed, and the id is captured before the awaits so later selection
                // changes cannot affect the request.
                string name = box.Text.Trim(); var oldId = Data.Text(selected, "device_id");
                await Perform(delegate {
                    api.Request("vpn/device-name", new Dictionary<string, string> { { "device_id", oldId }, { "name", name } }, true);
                    DiagnosticJournal.Event("device_renamed");
                }, "Название устройства обновлено.");
                // Reloads the list after the request, whatever its outcome, so the list matches
                // the server.
                await RefreshDevices();
            }
        }

        /// <summary>
        /// Revoking and restoring use the same request; only the confirmation and result texts
        /// depend on the row's blocked flag.
        /// </summary>
        async System.Threading.Tasks.Task RemoveDevice() {
            var selected = SelectedDevice();
            if (selected == null) return;
            var id = Data.Text(selected, "device_id"); bool restore = Data.Flag(selected, "blocked");
            if (MessageBox.Show((restore ? "Возобновить указанному устройству " : "Отозвать доступ указанному устройству ") + Data.Text(selected, "os") + "?", "Устройства", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            await Perform(delegate { api.Request("vpn/remove-device", new Dictionary<string, string> { { "device_id", id } }, true); DiagnosticJournal.Event("device_removed"); }, restore ? "Доступ к устройству восстановлен. Проверьте тариф и повторите вход." : "Доступ к устройству отозван.");
            await RefreshDevices();
        }

        /// <summary>
        /// Guest members of a shared subscription are stopped with a message. Otherwise the
        /// checkout opens for one month of the plan that SubscriptionView.Renewal derives from the
        /// current plan id.
        /// </summary>
        void RenewCurrent() {
            if (Data.Text(Data.Child(api.Session, "sharing"), "role") == "guest") { status.Text = "Подписку по приглашению продлевает её владелец."; return; }
            Open("https://entry.tunnel-app.example/api/v1/billing/checkout?plan=" + SubscriptionView.Renewal(Data.Text(Data.Child(api.Session, "plan"), "id")) + "&months=1");
        }

        /// <summary>
        /// Runs synchronously on the calling thread and names only this computer, and only when its
        /// name is empty. Every error is ignored.
        /// </summary>
        void NameThisComputer() {
            try { var data = api.Request("vpn/devices", null, true); foreach (object raw in (IEnumerable)data["devices"]) { var item = Data.Obj(raw); if (Data.Text(item, "device_id") == Data.DeviceId() && Data.Text(item, "name") == "") api.Request("vpn/device-name", new { device_id = Data.DeviceId(), name = "Компьютер Windows" }, true); } } catch { }
        }

        /// <summary>
        /// Makes a synchronous request on the calling thread; request errors propagate to the
        /// caller.
        /// </summary>
        bool ThisDeviceBlocked() { return DeviceAccess.Blocked(api.Request("vpn/devices", null, true), Data.DeviceId()); }

        /// <summary>
        /// Labels of 17 points or more are bold. AutoSize is off, so the caller must set the size.
        /// </summary>
        private Label DesktopLabel(Control parent, string text, float size, Color color) {
            var label = new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size, size >= 17 ? FontStyle.Bold : FontStyle.Regular), AutoSize = false, BackColor = Color.Transparent };
            parent.Controls.Add(label); return label;
        }

        /// <summary>
        /// The panel is not added to any parent; the caller places it.
        /// </summary>
        private FlowLayoutPanel DesktopPage() {
            return new FlowLayoutPanel { BackColor = bg, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(20, 12, 20, 20) };
        }

    }
}
