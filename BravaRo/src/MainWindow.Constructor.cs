/*
 * Builds the whole main window in one constructor: a four-row layout with a header, a status line,
 * a hidden update banner and four owner-drawn tabs for connection, subscription, settings and site
 * exclusions. Each settings checkbox and the exclusion list read their saved value from a Data
 * file. Each checkbox writes that file again on every toggle. Handlers are attached as lambdas or
 * named methods, and UpdateView runs only after every control exists. With preview set, the tray
 * icon, the Windows startup read and the Shown-time resume are all skipped, so the window can be
 * built without touching the system.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
namespace BravaRo {
 internal sealed partial class MainWindow : Form {
  Api api = new Api();
  Tunnel tunnel = new Tunnel();
  Color bg = Color.FromArgb(16, 21, 18);
  Color muted = Color.FromArgb(186, 198, 183);
  Color lime = Color.FromArgb(196, 248, 120);
  RecoveryPolicy recovery = new RecoveryPolicy();
  /// <summary>
  /// Filled once in the constructor from the VPN page's controls, excluding the login group;
  /// anything added to that page afterwards is not in this list.
  /// </summary>
  List<Control> connectionControls = new List<Control>();
  /// <summary>
  /// Five-second interval; the constructor only attaches PollTick and does not start the timer.
  /// </summary>
  Timer timer = new Timer { Interval = 5000 };
  string deviceAccount = "";
  List<Dictionary<string, object>> deviceRows = new List<Dictionary<string, object>>();
  Font accessFont = new Font("Segoe UI Semibold", 17);
  List<DesktopNav> navigation = new List<DesktopNav>();
  string physicalFingerprint = "";
  List<string> allSites = new List<string>();
  HashSet<string> enabledSites = new HashSet<string>();
  public MainWindow(bool preview = false) {
   // MinimumSize is the outer window size, so it is larger than ClientSize by the border and title
   // bar (16 by 39 pixels here).
   Text = "Енот VPN · Windows · 0.7.6";ClientSize = new Size(540, 780);MinimumSize = new Size(556, 819);MaximizeBox = false;  Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
   BackColor = bg; ForeColor = Color.FromArgb(242, 246, 236);
   Font = new Font("Segoe UI", 11);AutoScaleMode = AutoScaleMode.Dpi;
   // Rows are the header, the status line, the update banner and the tab pages, in that order.
   root = new TableLayoutPanel { Dock = DockStyle.Fill,
    ColumnCount = 1, RowCount = 4, Padding = new Padding(12) };
   root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
   root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
   // The banner row starts at an absolute height of 0 pixels, so the banner takes no space from
   // this style alone; the last row takes whatever height remains.
   root.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
   Controls.Add(root);
   var header = new Panel { Dock = DockStyle.Fill };root.Controls.Add(header, 0, 0);
   // The image is copied into a new Bitmap because an Image loaded from a stream needs that stream
   // open for its lifetime; the copy lets both the stream and the first image be disposed here.
   using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CalbevanLogo"))using(var image=Image.FromStream(stream))header.Controls.Add(new PictureBox{Image=new Bitmap(image),SizeMode=PictureBoxSizeMode.Zoom,Left=16,Top=6,Width=64,Height=64});
   var title = new Label { Text = "Енот VPN",
    Font = new Font("Segoe UI Semibold", 26), ForeColor = ForeColor,
    Left = 92, Top = 6, Width = 390, Height = 64,
    TextAlign = ContentAlignment.MiddleLeft }; header.Controls.Add(title);
   status = new Label { Text = "VPN выключен", Font = new Font("Segoe UI", 12),
    ForeColor = muted, Dock = DockStyle.Fill, Margin = new Padding(16, 0, 16, 8) };status.AccessibleName = "Состояние подключения";
   root.Controls.Add(status, 0, 1);
   // Button adds the banner to root at the next free cell, so SetCellPosition moves it into the
   // third row explicitly.
   updateBanner = Button(root, "Есть новая версия — обновить", 470, OpenUpdate, false);updateBanner.Dock = DockStyle.Fill;root.SetCellPosition(updateBanner, new TableLayoutPanelCellPosition(0, 2));updateBanner.Visible = false;
   // Tabs are owner-drawn at a fixed 115 by 42: the selected tab gets a darker fill and lime text,
   // the others the window background and muted text. The negative-index guard skips draw calls
   // that have no tab. The 12-point font in the initializer is replaced by Semibold 11, which is
   // the font DrawItem actually uses.
   pages = new TabControl { Dock = DockStyle.Fill,
    Font = new Font("Segoe UI", 12), Padding = new Point(12, 8) };root.Controls.Add(pages, 0, 3);pages.Font = new Font("Segoe UI Semibold", 11);pages.DrawMode = TabDrawMode.OwnerDrawFixed;pages.SizeMode = TabSizeMode.Fixed;pages.ItemSize = new Size(115, 42);pages.DrawItem += (sender, e) => {if (e.Index < 0) return;bool selected = e.Index == pages.SelectedIndex;using(var back=new SolidBrush(selected ? Color.FromArgb(27, 37, 31) : bg)) e.Graphics.FillRectangle(back, e.Bounds);TextRenderer.DrawText(e.Graphics, pages.TabPages[e.Index].Text, pages.Font, e.Bounds, selected ? lime : muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);};
   // Later code addresses tabs by index: 0 in the AcceptButton rule and 1 from the subscription
   // summary click.
   var vpn = Page("VPN"); var plan = Page("Подписка");
   var set = Page("Настройки"); var excl = Page("Исключения");
   // A saved release that fails AppUpdates.Validate for any reason is dropped to null before
   // PaintUpdate draws the update state. Only a stored "off" unchecks daily checks. The
   // AcceptButton rule makes Enter press Connect on tab 0 with a valid session, Login on tab 0
   // without one, and nothing on the other tabs. The lambda reads connect and login when a tab
   // changes, so it does not matter that they are assigned further down.
   AddLabel(set, "Обновление Енота", 20, ForeColor, 48);updateState = AddLabel(set, "Установлена версия 0.7.6. Аккаунт и настройки сохраняются при обновлении.", 11, muted, 65);checkUpdates = Button(set, "Проверить обновления приложения", 470, () => CheckUpdates(true), false);var savedUpdate = Data.Load("updates.bin");updateAttempt = Data.Number(savedUpdate, "attempt");release = Data.Child(savedUpdate, "release");try { AppUpdates.Validate(release); } catch { release = null; }dailyUpdates = new CheckBox{Text="Проверять обновления раз в сутки",Width=470,Height=44,ForeColor=ForeColor,Checked=Data.Text(Data.Load("update-setting.bin"),"enabled")!="off"};set.Controls.Add(dailyUpdates);dailyUpdates.CheckedChanged += (s,e)=>Data.Save("update-setting.bin",new { enabled = dailyUpdates.Checked?"on":"off" });PaintUpdate();pages.SelectedIndexChanged += (s,e)=>AcceptButton = pages.SelectedIndex==0&&api.ValidSession()?connect:(pages.SelectedIndex==0?login:null);
   // account
   loginGroup = new FlowLayoutPanel { Width = 470, Height = 430,
    FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin=new Padding(0) }; vpn.Controls.Add(loginGroup);
   AddLabel(loginGroup, "Войди в аккаунт Енота, чтобы подключиться.", 11, ForeColor, 30);
   AddLabel(loginGroup, "Электронная почта", 10, muted, 25);
   // MaxLength 256 matches the upper limit in the password hint below. The show-password box flips
   // masking and its own caption together. It is a local, but the logout handler captures it to
   // reset it.
   email = Input(loginGroup, false); AddLabel(loginGroup, "Пароль аккаунта Енота", 10, muted, 25); password = Input(loginGroup, true); password.MaxLength = 256; var showPassword = new CheckBox { Text = "Показать пароль", Width = 460, Height = 30, ForeColor = ForeColor }; showPassword.CheckedChanged += (s, e) => { password.UseSystemPasswordChar = !showPassword.Checked; showPassword.Text = showPassword.Checked ? "Скрыть пароль" : "Показать пароль"; }; loginGroup.Controls.Add(showPassword);
   AddLabel(loginGroup, "Для регистрации: от 6 до 256 символов, буквы, цифры и знаки. Для входа — твой существующий пароль.", 10, muted, 55);
   var authButtons = new FlowLayoutPanel { Width = 470, Height = 54 }; loginGroup.Controls.Add(authButtons);
   // The same Authenticate method serves both buttons; false means sign in and true means
   // register.
   login = Button(authButtons, "Войти", 220, () => Authenticate(false), true);
   register = Button(authButtons, "Зарегистрироваться", 225, () => Authenticate(true));  Button(loginGroup, "Забыли пароль?", 470, () => Open("https://entry.service.example/api/v1/password/recovery"));
   connect = Button(vpn, "Подключить VPN", 470, Toggle, true);
   connect.Height = 128; connect.Font = new Font("Segoe UI Semibold", 24);
   // Clicking the subscription summary jumps to tab index 1.
   subscriptionSummary = AddLabel(vpn, "", 11, muted, 40); subscriptionSummary.Cursor = Cursors.Hand; subscriptionSummary.Click += (s,e) => pages.SelectedIndex = 1;
   AddLabel(vpn, "Страна", 11, ForeColor, 24);
   // The list holds a single country and is preselected, so SelectedIndex is never -1. serverInfo
   // is placed on the settings page, not on the VPN page.
   serverChoice = new ComboBox { Width = 470,
    DropDownStyle = ComboBoxStyle.DropDownList }; serverChoice.Items.Add("Нидерланды");serverChoice.SelectedIndex = 0;vpn.Controls.Add(serverChoice);  serverInfo = AddLabel(set, "Нажми «Проверить сервер», чтобы узнать задержку и загрузку сервера.", 10, muted, 55);
   AddLabel(set, "Проверка связи", 17, ForeColor, 44);
   var connectionTests = new FlowLayoutPanel { Width = 470, Height = 54 };
   set.Controls.Add(connectionTests);
   serverRefresh = Button(connectionTests, "Проверить сервер", 220, ReloadServer);
   speed = Button(connectionTests, "Проверить скорость", 225, MeasureSpeed);
   speedResult = AddLabel(set, "Подключи VPN, затем нажми «Проверить скорость».", 10, muted, 55); speedResult.AccessibleName = "Скорость скачивания через VPN";AddLabel(set, "При закрытии приложения VPN отключается.", 10, muted, 30);
   // The snapshot covers everything on the VPN page except the login group, so the connection
   // controls can be handled as one set apart from the sign-in form.
   foreach (Control control in vpn.Controls)
    if (!ReferenceEquals(control, loginGroup))connectionControls.Add(control);
   diagnose = Button(set, "Проверить подключение", 470, Diagnose);
   Button(set, "Скопировать отчёт о связи VPN", 470, () => {
    // Clipboard.SetText throws on an empty string or when another process holds the clipboard;
    // either case shows the failure message instead.
    try { Clipboard.SetText(DiagnosticJournal.Report()); status.Text = "Отчёт скопирован. Вставь его в сообщение поддержке."; } catch { status.Text = "Не удалось скопировать отчёт. Попробуй ещё раз."; }
   });
   diagnosticResult = AddLabel(set, "Проверим сеть, подписку, сервер и доступ через VPN.", 10, muted, 180);
   // subscription
   AddLabel(plan, "Моя подписка", 21, ForeColor, 48);
   // Refresh reloads the account through "me", then the device list.
   account = AddLabel(plan, "", 11, ForeColor, 54);subscription = AddLabel(plan, "", 12, muted, 70);var subscriptionButtons = new FlowLayoutPanel { Width = 470, Height = 54 }; plan.Controls.Add(subscriptionButtons);  refresh = Button(subscriptionButtons, "Обновить подписку", 220, RefreshSubscription);Button(subscriptionButtons, "Продлить текущий тариф", 225, () => RenewCurrent());
   AddLabel(plan, "Телефон и компьютер", 16, ForeColor, 40);AddLabel(plan, "Компьютер занимает одно место в тарифе. Для телефона и компьютера выбери два устройства. Войди на обоих с одной почтой.", 11, muted, 85);Button(plan, "Добавить устройство — тарифы", 470, () => Open("https://www.service.example/#plans"));
   // InitDevices builds the device section between the plan buttons and the logout button, which
   // fixes the order on the subscription page.
   InitDevices(plan);
   // Each network or tunnel step is wrapped in its own try, so a failed server logout still lets
   // the tunnel stop and local data be wiped. The server logout runs only with a valid session.
   // Only the profile files and updates.bin are deleted, so alert, recovery, startup and exclusion
   // settings survive. Replacing api with a new Api drops the in-memory session before UpdateView
   // redraws.
   logout = Button(plan, "Выйти из аккаунта", 470, () => {try{if(api.ValidSession())api.Logout();}catch{}try{tunnel.Stop();}catch{}File.Delete(Path.Combine(Data.Folder,"profile.bin"));File.Delete(Path.Combine(Data.Folder,"encrypted-profile.bin"));File.Delete(Path.Combine(Data.Folder,"updates.bin"));api=new Api();email.Clear();password.Clear();password.UseSystemPasswordChar=true;showPassword.Checked=false;subscription.Text="Войди в аккаунт, чтобы получить подписку.";account.Text="";subscriptionSummary.Text="Подписка не загружена";speedResult.Text="Подключи VPN, затем нажми «Проверить скорость».";diagnosticResult.Text="Выполните вход, чтобы проверить связь с аккаунтом.";login.Enabled=register.Enabled=true;status.Text="Вы вышли из аккаунта. Для подключения снова выполните вход или регистрацию.";UpdateView();});
   // Settings
   alerts = new CheckBox { Text = "Уведомлять о потере связи VPN", Width = 470, Height = 48,
    ForeColor = ForeColor, Checked = Data.Text(Data.Load("alerts.bin"), "enabled") != "off" }; set.Controls.Add(alerts);
   // Toggling alerts also clears the failure counter and the incident flag, so a later health
   // check starts counting from zero.
   alerts.CheckedChanged += (s, e) => { Data.Save("alerts.bin", new { enabled = alerts.Checked ? "on" : "off" });failedChecks=0;alertIncident=false; };
   // The tray icon is visible only outside preview. Toggling auto-recovery saves the choice and
   // resets the recovery policy's state.
   alertIcon = new NotifyIcon { Icon = Icon, Text = "Енот VPN", Visible = !preview }; autoRecover = new CheckBox { Text = "Восстанавливать связь VPN автоматически", Width = 470, Height = 48, ForeColor = ForeColor, Checked = Data.Text(Data.Load("recovery.bin"), "enabled") != "off" }; set.Controls.Add(autoRecover);autoRecover.CheckedChanged += (s, e) => { Data.Save("recovery.bin", new { enabled = autoRecover.Checked ? "on" : "off" }); recovery.Reset(); };
   AddLabel(set, "Запуск вместе с Windows", 20, ForeColor, 48);
   startup = new CheckBox { Text = "Открывать Енота при входе в Windows",
    Width = 470, Height = 40, ForeColor = ForeColor }; set.Controls.Add(startup);
   saveStartup = Button(set, "Сохранить настройку запуска", 470, SaveStartup);
   startupMessage = AddLabel(set, "Откроется окно Енота. Для подключения нажми «Подключить VPN».", 11, muted, 80);
   // In preview the startup box keeps its default unchecked state; on a read error it also stays
   // unchecked and the message asks the user to save again.
   if (!preview) {
    try { startup.Checked = StartupSetting.Enabled(); }
    catch { startupMessage.Text = "Не удалось прочитать автозапуск Windows. Попробуй сохранить настройку."; }
   }
   AddLabel(set, "Как подключиться", 21, ForeColor, 48);
   AddLabel(set, "1. Войди с почтой и паролем аккаунта Енота.\n2. Если подписки нет, открой вкладку «Подписка» и оплати её на сайте.\n3. Нажми «Обновить подписку».\n4. Во вкладке «Подключение» нажми большую кнопку.\n5. Дождись сообщения «VPN подключён».",
    11, muted, 160);
   AddLabel(set, "Не подключается?", 16, ForeColor, 40);
   AddLabel(set, "Проверь обычный интернет и срок подписки. Отключи другие VPN, включая режим TUN в Throne. Нажми «Отключить VPN», затем подключись снова.",
    11, muted, 100);AddLabel(set, "Низкая скорость?", 16, ForeColor, 40);AddLabel(set, "Нажми «Проверить скорость» после подключения. Это оценка загрузки через VPN, она зависит от твоей сети и пути до сервера. Попробуй другую сеть и повтори тест.", 11, muted, 100);
   Button(set, "Связаться с поддержкой", 470,
    () => Open("mailto:support@service.example"));
   AddLabel(set, "Опиши проблему и приложи снимок окна. Пароль и ключи VPN отправлять не нужно.", 10, muted, 55);
   AddLabel(excl, "Сайты без VPN", 21, ForeColor, 48);
   AddLabel(excl, "Эти сайты будут открываться через обычное соединение. Добавь до 20 адресов, каждый с новой строки. Например: example.ru",
    11, muted, 85);
   exceptions = new TextBox { Width = 470, Height = 150, Multiline = true,
    AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
    BackColor = Color.FromArgb(27, 37, 31), Font = new Font("Segoe UI", 12), ForeColor = ForeColor,
    BorderStyle=BorderStyle.FixedSingle };
   // The text is loaded as stored; the 20-address limit in the label is not checked here.
   excl.Controls.Add(exceptions); exceptions.Text = Data.Text(Data.Load("exceptions.bin"), "sites");
   saveExceptions = Button(excl, "Сохранить исключения", 470, SaveExceptions);
   exceptionMessage = AddLabel(excl, "Изменения применятся при следующем подключении VPN.",
    11, muted, 75);
   AddLabel(excl, "Адреса сайтов обновляются при подключении. Поддомены добавляй отдельно. Сайты на одном IP-адресе могут обходить VPN вместе. Если сайт сменил адрес, переподключи VPN.", 10, muted, 100);
   AddLabel(excl, "Список хранится только на этом компьютере. Чтобы все сайты снова шли через VPN, очисти список, сохрани его и переподключись.", 10, muted, 75);
   AddLabel(excl, "С исключениями используется обычная маршрутизация Windows. При остановке VPN интернет автоматически не блокируется.", 10, muted, 70);
   DiagnosticJournal.Event("app_open");
   // This static event is raised off the UI thread, so NetworkChanged cannot touch controls
   // without marshalling back to the form.
   NetworkChange.NetworkAddressChanged += NetworkChanged;
   // Login is the default Enter target because the window opens on tab 0 before any session is
   // restored.
   AcceptButton = login;
   // Each tick, every 5 seconds, runs Background: the daily update check, then the health check.
   timer.Tick += PollTick;
   FormClosing += OnClose;
   InitDesktop();
   // Startup runs only when not in preview: Resume stops a leftover tunnel, refreshes the
   // session, starts the timer, then checks updates and devices.
   if(!preview)Shown+=Resume;
   // Runs last so the first view is computed with every control created and every saved setting
   // loaded.
   UpdateView();
  }
 }
}
