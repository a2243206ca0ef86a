/*
 * Builds a borderless desktop shell over the form's existing tabbed controls and keeps it in step
 * with session, tunnel and update state. InitDesktop hides the original root and tab control, then
 * creates the sidebar, home view, cards and window buttons, and moves tab page contents into one
 * content panel. ShowDesktopPage switches the visible panel and mirrors the choice into the hidden
 * tab control. LayoutDesktop positions everything from the client size, and PaintDesktopState
 * rewrites texts, colors and power-button modes. Page switches and state changes funnel through
 * those two methods, while the inbox panel reports and drives update steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BravaRo
{
    sealed partial class MainWindow : Form
    {
        /// <summary>
        /// Must run after the tabbed UI exists, because it moves children out of pages.TabPages. It
        /// relies on content.Controls indexes 0, 1 and 2 being the first controls of tab pages 1, 2
        /// and 3, in that order.
        /// </summary>
        void InitDesktop()
        {
            // Paired with ResumeLayout at the end, so the many additions and SetBounds calls are
            // not laid out one by one.
            SuspendLayout();
            FormBorderStyle = FormBorderStyle.None; MaximizeBox = true;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(1120, 760);
            MinimumSize = new Size(980, 660); DoubleBuffered = true;
            // The old root and tab control stay alive and are only hidden; ShowDesktopPage still
            // sets pages.SelectedIndex.
            root.Visible = false; pages.Visible = false;
            desktop = new DesktopPanel { Dock = DockStyle.Fill, BackColor = bg };
            Controls.Add(desktop); desktop.BringToFront();
            // Draws a rounded outline inset by one pixel and a separator 54 px above the bottom,
            // starting 18 px right of the sidebar. The sidebar field is assigned below, but it
            // exists before any paint happens.
            desktop.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(65, 83, 78)))
                using (var path = DesktopArt.Rounded(new RectangleF(1, 1, desktop.Width - 3, desktop.Height - 3), 15))
                    e.Graphics.DrawPath(pen, path);
                using (var pen = new Pen(Color.FromArgb(37, 53, 44))) e.Graphics.DrawLine(pen, sidebar.Right + 18, desktop.Height - 54, desktop.Width - 20, desktop.Height - 54);
            };
            sidebar = new DesktopPanel { BackColor = Color.FromArgb(16, 26, 21) }; desktop.Controls.Add(sidebar);
            brandLabel = DesktopLabel(sidebar, "Енот VPN", 19, ForeColor);
            brandLabel.SetBounds(70, 28, 154, 52);
            sidebar.Controls.Add(new BrandMark { Bounds = new Rectangle(20, 22, 48, 48) });
            // The array position of each name is the page number passed to ShowDesktopPage, and
            // must match the titles array there.
            string[] names = { "VPN", "Подписка", "Мои устройства", "Аккаунт", "Настройки", "Помощь", "Исключения из VPN" };
            for (int index = 0; index < names.Length; index++)
            {
                // Copies the loop variable so each click handler captures its own page number.
                // Capturing index directly would give every item the final value 7, which is past
                // the end of the titles array.
                int itemIndex = index;
                var item = new DesktopNav { Text = names[index], Glyph = names[index], Font = new Font("Segoe UI", 12), AccessibleName = names[index] };
                item.Click += delegate { ShowDesktopPage(itemIndex); };
                navigation.Add(item); sidebar.Controls.Add(item);
            }
            desktopTitle = DesktopLabel(desktop, "Подключение", 23, muted);
            desktopTitle.MouseDown += DragWindow;
            desktopTitle.DoubleClick += delegate { MaximizeDesktop(); };
            desktop.MouseDown += DragWindow;
            minimize = WindowButton("—", delegate { WindowState = FormWindowState.Minimized; }, "Свернуть");
            maximize = WindowButton("□", delegate { MaximizeDesktop(); }, "Развернуть");
            closeWindow = WindowButton("×", delegate { Close(); }, "Закрыть");
            // The new switch and the existing autoRecover checkbox mirror each other. Each handler
            // copies its value into the other control and repaints the state.
            recoverySwitch = new RecoverySwitch { Text = "Автовосстановление", Checked = autoRecover.Checked, Font = new Font("Segoe UI", 11) };
            desktop.Controls.Add(recoverySwitch);
            recoverySwitch.CheckedChanged += delegate { autoRecover.Checked = recoverySwitch.Checked; PaintDesktopState(); };
            autoRecover.CheckedChanged += delegate { recoverySwitch.Checked = autoRecover.Checked; PaintDesktopState(); };
            home = new DesktopPanel { BackColor = bg }; desktop.Controls.Add(home);
            stateTitle = DesktopLabel(home, "VPN выключен", 28, ForeColor);
            stateDetail = DesktopLabel(home, "Нажми кнопку, чтобы подключиться", 15, muted);
            stateDot = DesktopLabel(home, "●", 24, lime);
            // The country button opens page 4, the settings page.
            country = new CountryButton { Font = new Font("Segoe UI Semibold", 15) }; country.Click += delegate { ShowDesktopPage(4); }; home.Controls.Add(country);
            // Replaces the original connect button with a PowerButton. Later code casts connect to
            // PowerButton unconditionally, so this swap must happen first.
            connectionControls.Remove(connect); connect.Dispose();
            connect = new PowerButton(); connect.Click += PowerButtonClick;
            home.Controls.Add(connect);
            powerCaption = DesktopLabel(home, "Включить VPN", 20, lime);
            powerCaption.TextAlign = ContentAlignment.MiddleCenter;
            mascot = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = bg, TabStop = false };
            // Each image is copied into a new Bitmap so it stays usable after the resource stream
            // and the temporary image are disposed. A missing resource leaves the image null.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalbevanMascot"))
                if (stream != null) using (var image = Image.FromStream(stream)) mascot.Image = new Bitmap(image);
            // normalMascot keeps the default image so PaintDesktopState can switch back from
            // ticketMascot.
            home.Controls.Add(mascot); normalMascot = mascot.Image;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalbevanTicketMascot"))
                if (stream != null) using (var image = Image.FromStream(stream)) ticketMascot = new Bitmap(image);
            stateTitle.BringToFront(); stateDetail.BringToFront(); stateDot.BringToFront();
            subCard = new DesktopPanel { Card = true, BackColor = Color.FromArgb(25, 36, 29) }; deviceCard = new DesktopPanel { Card = true, BackColor = Color.FromArgb(25, 36, 29) }; home.Controls.Add(subCard); home.Controls.Add(deviceCard);
            subCardTitle = DesktopLabel(subCard, "Подписка", 12, ForeColor);
            subCardTitle.SetBounds(66, 19, 180, 30);
            cardSubscription = DesktopLabel(subCard, "Войди в аккаунт", 11, muted);
            cardSubscription.SetBounds(66, 52, 185, 26);
            var devicesTitle = DesktopLabel(deviceCard, "Устройства", 17, ForeColor);
            devicesTitle.SetBounds(66, 19, 180, 30);
            cardDevices = DesktopLabel(deviceCard, "Войди в аккаунт", 11, muted);
            cardDevices.SetBounds(66, 52, 185, 26);
            subCard.Paint += delegate(object s, PaintEventArgs e) { DesktopArt.Icon(e.Graphics, "Подписка", new RectangleF(22, 31, 30, 30), lime); };
            deviceCard.Paint += delegate(object s, PaintEventArgs e) { DesktopArt.Icon(e.Graphics, "Мои устройства", new RectangleF(22, 31, 30, 30), muted); };
            // When HomeRenewal is false, the card shows exceptions instead of the subscription, so
            // its button opens page 6.
            var subAction = Button(subCard, "Продлить", 122, delegate { if (HomeRenewal()) RenewCurrent(); else ShowDesktopPage(6); }, false); subAction.Anchor = AnchorStyles.Top | AnchorStyles.Right; subAction.Location = new Point(260, 27);
            var deviceAction = Button(deviceCard, "Управление", 135, delegate { ShowDesktopPage(2); }, false); deviceAction.Anchor = AnchorStyles.Top | AnchorStyles.Right; deviceAction.Location = new Point(250, 27);
            // Tag holds each card's action button, so LayoutDesktop and PaintDesktopState can
            // reach it without another field.
            subCard.Tag = subAction; deviceCard.Tag = deviceAction;
            footNote = DesktopLabel(desktop, "●   Автовосстановление включено", 11, muted);

            content = new DesktopPanel { BackColor = bg }; desktop.Controls.Add(content);
            accountPage = DesktopPage(); devicesPage = DesktopPage();
            loginGroup.Parent = accountPage; account.Parent = accountPage; logout.Parent = accountPage;
            // Moves every control from the "Подключённые устройства" heading onward, in
            // depth-first order, onto devicesPage. The enumeration is copied into a list first
            // because changing Parent alters the collections being walked.
            var devicePanel = (FlowLayoutPanel)pages.TabPages[1].Controls[0];
            bool seen = false;
            foreach (var control in new List<Control>(GetControls(devicePanel)))
            {
                if (control.Text == "Подключённые устройства") seen = true;
                if (seen) control.Parent = devicesPage;
            }
            AddLabel(devicesPage, "Здесь можно отозвать и восстановить доступ устройств.", 11, muted, 55);
            // After this loop, content.Controls holds the bodies of tab pages 1, 2 and 3 at
            // indexes 0, 1 and 2. Code below and in ShowDesktopPage relies on that order.
            for (int index = 1; index < 4; index++) { var page = pages.TabPages[index].Controls[0]; page.Parent = content; page.Dock = DockStyle.None; page.Visible = false; }
            content.Controls.Add(devicesPage); content.Controls.Add(accountPage); devicesPage.Visible = accountPage.Visible = false;
            // Index 1 is the body of tab page 2. It is used as the settings panel.
            var settingsPanel = (FlowLayoutPanel)content.Controls[1];
            var exceptionsLink = Button(settingsPanel, "Исключения из VPN", 470, delegate { ShowDesktopPage(6); }, false);
            // Moves the exceptions link to the top of the settings panel.
            settingsPanel.Controls.SetChildIndex(exceptionsLink, 0);
            // Index 2, the body of tab page 3, becomes the exceptions page.
            InitExceptionsUi((FlowLayoutPanel)content.Controls[2]);
            desktopHelp = DesktopPage();
            seen = false;
            // Splits off the settings panel from the "Как подключиться" control onward into a
            // separate help page, using the same flag-and-move pattern as the devices split.
            foreach (var control in new List<Control>(GetControls(settingsPanel)))
            {
                if (control.Text == "Как подключиться") seen = true;
                if (seen) control.Parent = desktopHelp;
            }
            content.Controls.Add(desktopHelp);
            // The status label moves onto the shell. Its text changes trigger a repaint because
            // stateDetail shows status.Text while a connection is active.
            status.Parent = desktop; status.Dock = DockStyle.None;
            status.Font = new Font("Segoe UI", 10); status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
            status.TextChanged += delegate { PaintDesktopState(); };
            updateBanner.Parent = desktop; updateBanner.Dock = DockStyle.None; updateBanner.Font = new Font("Segoe UI", 10);
            InitInbox(); updateBanner.Visible = false;
            Resize += delegate { LayoutDesktop(); };
            // Layout runs before page 0 is shown and painted, so the first paint works on real
            // bounds.
            ResumeLayout(); LayoutDesktop(); ShowDesktopPage(0); PaintDesktopState();
        }

        /// <summary>
        /// Yields descendants lazily in pre-order, each parent before its children. Callers that
        /// reparent controls must copy the result first.
        /// </summary>
        IEnumerable<Control> GetControls(Control parent)
        {
            foreach (Control child in parent.Controls) { yield return child; foreach (var nested in GetControls(child)) yield return nested; }
        }
        /// <summary>
        /// The button is added straight to desktop and gets its bounds only in LayoutDesktop.
        /// </summary>
        Button WindowButton(string text, Action click, string name)
        {
            var button = new Button { Text = text, Font = new Font("Segoe UI", 16), FlatStyle = FlatStyle.Flat,
                BackColor = bg, ForeColor = muted, AccessibleName = name }; button.FlatAppearance.BorderSize = 0;
            button.Click += delegate(object s, EventArgs e) { click(); }; desktop.Controls.Add(button); return button;
        }
        void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button starts a drag. The pointer capture is released, then the
            // message shown is sent to the form's own handle.
            if (e.Button != MouseButtons.Left) return;
            ReleaseCapture(); SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
        }
        /// <summary>
        /// MaximizedBounds is set to the current screen's working area before toggling, so a
        /// maximized borderless window fills that area. The method then relays out the window for
        /// the new state.
        /// </summary>
        void MaximizeDesktop() { MaximizedBounds = Screen.FromControl(this).WorkingArea; WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; LayoutDesktop(); }
        protected override void WndProc(ref Message m)
        {
            // The base handler runs first. Its result is replaced only when the form is borderless
            // and not maximized, the message is 0x0084, and the base returned 1.
            base.WndProc(ref m);
            if (FormBorderStyle != FormBorderStyle.None || m.Msg != 0x0084 || m.Result.ToInt32() != 1
                || WindowState == FormWindowState.Maximized) return;
            // LParam packs two 16-bit screen coordinates. Casting each to short keeps negative
            // values, such as points on a monitor left of the primary one.
            Point p = PointToClient(new Point((short)m.LParam.ToInt32(), (short)(m.LParam.ToInt32() >> 16)));
            const int edge = 7;
            bool left = p.X < edge, right = p.X >= Width - edge, top = p.Y < edge, bottom = p.Y >= Height - edge;
            // The result code depends on which window edge the point lies within 7 px of. Corners
            // take precedence, for example (3, 3) is top and left and gives 13, while a point 3 px
            // from the right edge mid-height gives 11. Points inside all edges keep 1.
            m.Result = new IntPtr(top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 1);
        }
        void LayoutDesktop()
        {
            // The shellLayout flag blocks reentrant calls while bounds and Region change. Layout
            // is skipped when minimized or when the client area is two pixels or less in either
            // direction.
            if (desktop == null || shellLayout || WindowState == FormWindowState.Minimized
                || ClientSize.Width <= 2 || ClientSize.Height <= 2) return;
            shellLayout = true;
            try
            {
            // The sidebar takes 20% of the width with a 224 px minimum. At 1120 px it is 224, and
            // at 1600 px it is 320.
            int width = ClientSize.Width, height = ClientSize.Height, sidebarWidth = Math.Max(224, (int)(width * .20));
            sidebar.SetBounds(0, 0, sidebarWidth, height); brandLabel.Width = sidebarWidth - 70;
            for (int index = 0; index < navigation.Count; index++)
                navigation[index].SetBounds(10, index == 5 ? height - 65 : 100 + (index == 6 ? 4 : index == 4 ? 5 : index) * 58, sidebarWidth - 20, 54);
            desktopTitle.SetBounds(sidebarWidth + 32, 38, width - sidebarWidth - 365, 45);
            minimize.SetBounds(width - 137, 8, 40, 32); maximize.SetBounds(width - 94, 8, 40, 32); closeWindow.SetBounds(width - 51, 8, 40, 32);
            recoverySwitch.SetBounds(width - 385, 57, 275, 38);
            inbox.SetBounds(width - 80, 56, 48, 40); inboxPanel.SetBounds(width - 393, 108, 365, 225);
            home.SetBounds(sidebarWidth + 18, 96, width - sidebarWidth - 36, height - 190);
            content.SetBounds(sidebarWidth + 18, 108, width - sidebarWidth - 36, height - 202);
            int sectionWidth = home.Width, homeHeight = home.Height;
            // At the default 760 px client height, home is 570 tall. That gives rowScale 1,
            // rowCenterY 180 and ringSize min(240, 222) = 222.
            int x = (int)(sectionWidth * .10), ringSize = Math.Min(240, (int)(homeHeight * .39));
            float rowScale = Math.Min(1f, homeHeight / 570f);
            int rowCenterY = (int)(180 * rowScale);
            stateDot.SetBounds(x, 12, 35, 52); stateTitle.SetBounds(x + 35, 12, sectionWidth - x - 47, 52);
            stateDetail.SetBounds(x + 35, 66, sectionWidth - x - 51, 38);
            country.SetBounds(x + 10, (int)(116 * rowScale), Math.Min(310, sectionWidth / 2 - x - 15), (int)(56 * rowScale));
            connect.SetBounds(x + 42, rowCenterY, ringSize, ringSize);
            powerCaption.SetBounds(x - 10, rowCenterY + ringSize, sectionWidth / 2 - 20, 38);
            // In access mode, the power button becomes a wide bar at 64% of the home height
            // instead of a ring. The mascot is then moved lower and made taller.
            if (((PowerButton)connect).AccessMode) connect.SetBounds(x, (int)(homeHeight * .64), Math.Max(250, sectionWidth / 2 - x - 20), 80);
            mascot.SetBounds(sectionWidth / 2 + 5, 55, sectionWidth / 2 - 10, Math.Max(200, homeHeight - 150));
            if (((PowerButton)connect).AccessMode) mascot.SetBounds(sectionWidth / 2 + 5, 75, sectionWidth / 2 - 10, Math.Max(200, homeHeight - 95));
            // With width 1120, home is 860 wide, so each card is 420 wide. The card labels get
            // max(70, 420 − 213) = 207 px.
            int cardWidth = (sectionWidth - 20) / 2;
            subCard.SetBounds(0, homeHeight - 99, cardWidth, 98); deviceCard.SetBounds(cardWidth + 20, homeHeight - 99, cardWidth, 98);
            ((Button)subCard.Tag).SetBounds(cardWidth - 133, 27, 116, 42); ((Button)deviceCard.Tag).SetBounds(cardWidth - 142, 27, 125, 42);
            cardSubscription.Width = cardDevices.Width = subCardTitle.Width = Math.Max(70, cardWidth - 213);
            status.SetBounds(sidebarWidth + 22, height - 89, width - sidebarWidth - 44, 34);
            footNote.SetBounds(sidebarWidth + 30, height - 42, width - sidebarWidth - 60, 28);
            updateBanner.SetBounds(width - 370, 8, 215, 34);
            // Every page in content is stretched to fill it. Only visibility decides which one
            // shows.
            foreach (Control child in content.Controls) child.SetBounds(0, 0, content.Width, content.Height);
            // The old Region is disposed only after the new one is assigned. A maximized window
            // gets no rounded clip.
            Region previous = Region;
            if (WindowState == FormWindowState.Maximized) Region = null;
            else using (GraphicsPath path = DesktopArt.Rounded(new RectangleF(0, 0, width, height), 15)) Region = new Region(path);
            if (previous != null) previous.Dispose();
            desktop.Invalidate(); home.Invalidate();
            }
            finally { shellLayout = false; }
        }
        /// <summary>
        /// n must be 0 to 6. It indexes both titles and the navigation items.
        /// </summary>
        void ShowDesktopPage(int n)
        {
            desktopPage = n; string[] titles = { "Подключение", "Моя подписка", "Мои устройства", "Аккаунт", "Настройки", "Помощь", "Исключения из VPN" }; desktopTitle.Text = titles[n];
            if (inboxPanel != null) inboxPanel.Visible = false;
            home.Visible = n == 0; content.Visible = n != 0;
            foreach (Control c in content.Controls) c.Visible = false;
            // Pages 1, 4 and 6 are reached by their content.Controls index. The others use their
            // own fields.
            if (n == 1) content.Controls[0].Visible = true; if (n == 2) devicesPage.Visible = true;
            if (n == 3) accountPage.Visible = true; if (n == 4) content.Controls[1].Visible = true;
            if (n == 5) desktopHelp.Visible = true; if (n == 6) content.Controls[2].Visible = true;
            // Keeps the hidden tab control on the matching tab: pages 1 and 2 use tab 1, pages 4
            // and 5 use tab 2, and all other pages use tab 0.
            pages.SelectedIndex = n == 1 || n == 2 ? 1 : n == 4 || n == 5 ? 2 : 0;
            for (int index = 0; index < navigation.Count; index++) { navigation[index].Selected = index == n; navigation[index].Invalidate(); }
            // Settings and help both scroll the same settings panel back to the top.
            if (n == 4 || n == 5) { var settingsPage = (FlowLayoutPanel)content.Controls[1]; settingsPage.AutoScrollPosition = new Point(0, 0); }
            // Enter triggers login on the account page while signed out, or the power button on
            // the home page. On other pages it does nothing.
            AcceptButton = n == 3 && !api.ValidSession() ? login : n == 0 ? connect : null;
            LayoutDesktop(); PaintDesktopState();
        }
        /// <summary>
        /// True when the subscription is inactive or its expires_at is at most 86400 ahead of
        /// Data.Now. It is used for the card and renew button, and is looser than
        /// NeedsSubscription.
        /// </summary>
        bool HomeRenewal()
        {
            var subscription = Data.Child(api.Session, "subscription");
            return !Data.Flag(subscription, "active") || Data.Number(subscription, "expires_at") - Data.Now <= 86400;
        }
        /// <summary>
        /// Only applies when signed in and fully idle, meaning no preview, no wanted connection and
        /// no running tunnel. Unlike HomeRenewal, it has no margin: expiry must already have
        /// passed.
        /// </summary>
        bool NeedsSubscription()
        {
            var subscription = Data.Child(api.Session, "subscription");
            return api.ValidSession() && !previewConnected && !wanted && !tunnel.Running
                && (!Data.Flag(subscription, "active") || Data.Number(subscription, "expires_at") <= Data.Now);
        }
        void PaintDesktopState()
        {
            if (home == null) return;
            bool logged = api.ValidSession();
            // active covers any requested or running connection. Only a confirmed internet check,
            // or preview mode, counts as protected.
            bool active = previewConnected || wanted || tunnel.Running;
            bool protectedNet = previewConnected || active && internetConfirmed;
            bool renew = NeedsSubscription();
            // offer is true when the signed-out welcome or the choose-a-plan prompt replaces the
            // normal power ring. For example, a signed-out idle user has access true and offer
            // true.
            bool access = !logged && !active;
            bool offer = renew || access;
            // The title is chosen in priority order: protected, checking, busy, welcome, no
            // subscription, off.
            stateTitle.Text = protectedNet ? "VPN подключён" : active ? "Проверяем подключение"
                : busy ? "Подождите…" : access ? "Добро пожаловать"
                : renew ? "Нет активной подписки" : "VPN выключен";
            stateDot.ForeColor = protectedNet ? lime : muted; stateTitle.ForeColor = protectedNet ? Color.FromArgb(241, 247, 240) : ForeColor;
            stateDetail.Text = protectedNet ? "Интернет через VPN проверен"
                : active ? status.Text.Length > 0 ? status.Text : "Проверяем доступ в интернет…"
                : access ? "Войди или создай аккаунт" : renew ? "Выбери тариф для VPN"
                : "Нажми кнопку, чтобы подключиться";
            var power = (PowerButton)connect;
            // A change in access mode changes the button's geometry, so layout is rerun further
            // down only when the mode flips.
            bool modeChanged = power.AccessMode != offer;
            power.AccessMode = offer; power.Connected = protectedNet; power.NeedsSubscription = renew;
            // While busy, the button stays enabled only during recovery.
            power.Working = busy && !active; power.Enabled = !busy || recovering;
            power.AccessibleName = active ? "Отключить VPN" : renew ? "Выбрать тариф"
                : logged ? "Включить VPN" : "Войти или зарегистрироваться";
            // Text and font are set only in offer mode. In ring mode, the previous values are left
            // in place.
            if (offer)
            {
                power.Text = access ? "Войти или\nзарегистрироваться" : "Выбрать тариф";
                power.Font = accessFont;
            }
            power.Invalidate();
            powerCaption.Text = active ? "Отключить VPN" : renew ? "Выбрать тариф" : logged ? "Включить VPN" : "Войти в аккаунт";
            mascot.Image = offer && ticketMascot != null ? ticketMascot : normalMascot;
            // In offer mode, the country button, caption and both cards are hidden.
            country.Visible = powerCaption.Visible = subCard.Visible = deviceCard.Visible = !offer;
            if (modeChanged) LayoutDesktop();
            footNote.Text = recoverySwitch.Checked ? "●   Автовосстановление включено" : "Автовосстановление выключено";
            var subscription = Data.Child(api.Session, "subscription"); long expires = Data.Number(subscription, "expires_at");
            cardSubscription.Text = !logged ? "Войди в аккаунт" : Data.Flag(subscription, "active") && expires > Data.Now ? SubscriptionView.Remaining(expires, Data.Now) : "Нет подписки";
            // Counts device rows not flagged blocked. This count is compared with the plan's
            // device_limit.
            int allowed = 0; foreach (var row in deviceRows) if (!Data.Flag(row, "blocked")) allowed++; long limit = Data.Number(Data.Child(api.Session, "plan"), "device_limit");
            // An empty deviceAccount shows only the limit, because the device list has not been
            // loaded yet.
            cardDevices.Text = !logged ? "Войди в аккаунт" : deviceAccount == "" ? "До " + limit + " устройств" : allowed + " из " + limit + " мест занято";
            // When no renewal is due, the subscription card is reused to show the number of
            // enabled exception sites.
            bool renewal = HomeRenewal();
            subCardTitle.Text = renewal ? "Подписка" : "Исключения из VPN";
            if (!renewal) cardSubscription.Text = "Сайтов напрямую: " + enabledSites.Count;
            ((Button)subCard.Tag).Text = renewal ? logged && Data.Flag(subscription, "active") ? "Продлить" : "Тарифы" : "Настроить";
            logout.Visible = logged; account.Visible = logged; loginGroup.Visible = !logged;
        }
        /// <summary>
        /// Runs during InitDesktop before the first layout. The inbox button and panel get their
        /// bounds in LayoutDesktop.
        /// </summary>
        void InitInbox()
        {
            inbox = new InboxButton { AccessibleName = "Сообщения" };
            desktop.Controls.Add(inbox);
            inboxPanel = new DesktopPanel { Card = true, BackColor = Color.FromArgb(25, 36, 29), Visible = false };
            desktop.Controls.Add(inboxPanel);
            var title = DesktopLabel(inboxPanel, "Сообщения", 19, ForeColor); title.SetBounds(20, 13, 260, 34);
            // Closing the panel restores the page's default Enter button and returns focus to the
            // inbox button.
            inboxClose = Button(inboxPanel, "×", 34, delegate { inboxPanel.Visible = false; RestoreDesktopAccept(); inbox.Focus(); }, false);
            inboxClose.AccessibleName = "Закрыть сообщения"; inboxClose.SetBounds(322, 12, 30, 30);
            inboxHeading = DesktopLabel(inboxPanel, "", 15, ForeColor); inboxHeading.SetBounds(22, 62, 320, 29);
            inboxBody = DesktopLabel(inboxPanel, "", 11, muted); inboxBody.SetBounds(22, 98, 320, 50);
            // The action runs the next update step asynchronously. PaintInbox disables it while
            // updateBusy is set.
            inboxAction = Button(inboxPanel, "Скачать обновление", 318, async delegate { await NextUpdateStep(); }, true);
            inboxAction.SetBounds(22, 163, 318, 44);
            // Refreshes the panel text before toggling it. While the panel is open, Enter triggers
            // the update action.
            inbox.Click += delegate { PaintInbox(); inboxPanel.Visible = !inboxPanel.Visible;
                if (inboxPanel.Visible) { inboxPanel.BringToFront(); AcceptButton = inboxAction; inboxAction.Focus(); }
                else RestoreDesktopAccept(); };
            PaintInbox();
        }
        /// <summary>
        /// Uses the same Enter-button rule as ShowDesktopPage, based on the stored desktopPage.
        /// </summary>
        void RestoreDesktopAccept() { AcceptButton = desktopPage == 3 && !api.ValidSession() ? login : desktopPage == 0 ? connect : null; }
        void PaintInbox()
        {
            if (inbox == null) return;
            // An update counts as available only when a release is known and AppUpdates.Newer
            // reports it as newer.
            bool available = release != null && AppUpdates.Newer(release); inbox.HasUpdate = available;
            inbox.AccessibleName = available ? "Сообщения: 1 новое обновление" : "Сообщения: обновлений нет";
            inbox.Invalidate();
            // There are three states: update available, no release data yet, or a release known
            // but not newer.
            inboxHeading.Text = available ? "Доступно обновление " + Data.Text(release, "version_name")
                : release == null ? "Проверка обновлений" : "Новых обновлений нет";
            inboxBody.Text = available ? "Новая версия Енота готова.\nЗакрой Енота перед установкой."
                : release == null ? "Пока нет данных об обновлениях.\nНажми кнопку, чтобы проверить."
                : "Версия 0.7.6. Можно проверить обновления ещё раз.";
            inboxAction.Text = available ? "Скачать обновление" : "Проверить обновления";
            inboxAction.Enabled = !updateBusy;
        }
        void CancelHealth()
        {
            // Bumps healthGeneration, cancels and drops the current cancellation source, and
            // clears the internet confirmation. Until a new check succeeds, PaintDesktopState
            // treats a connection as unprotected unless preview mode is on.
            healthGeneration++;
            var source = healthCancellation; if (source != null) source.Cancel(); healthCancellation = null;
            internetConfirmed = false; lastInternetCheck = 0;
        }
    }
}
