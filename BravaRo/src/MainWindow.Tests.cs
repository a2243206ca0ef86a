/*
 * One end-to-end test takes a hidden window through sign-up, sign-out, sign-in, connecting, server
 * and diagnostic views, devices, startup and updates. Each step calls the window's own async
 * methods and checks labels, saved files and the session. The order matters, because later steps
 * depend on the account, session and active subscription set up earlier. Wait pumps the message
 * loop while a task runs, so UI continuations run on this thread, and Answer closes the modal
 * dialogs that a method opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaRo {
    internal sealed partial class MainWindow : Form {
        /// <summary>
        /// The window's jobs, each tested through its own methods against the stand-ins, in the order
        /// a new user meets them. Needs a display (xvfb-run).
        /// </summary>
        public static void Tests(Action<bool> check) {
            // A random 12-character address makes sign-up meet a new account on every run. The
            // same address is used again later to show that a second sign-up with it is refused.
            string mail = "user-" + Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";
            const string release = "https://www.tunnel-app.example/BravaRo.exe";
            using (var w = new MainWindow(true)) {
                // The window is shown but invisible and kept off the taskbar, and DoEvents lets it
                // finish loading before fields are filled.
                w.ShowInTaskbar = false; w.Opacity = 0; w.Show(); Application.DoEvents();
                // Authenticate(true) signs up, and the check requires the session token to be
                // saved in session.bin.
                w.email.Text = mail; w.password.Text = "secret123"; Wait(w.Authenticate(true));
                check(w.api.ValidSession() && Data.Text(Data.Load("session.bin"), "token") == Data.Text(w.api.Session, "token"));
                // Logout is clicked on desktop page 3, and afterwards both the session and its
                // file must be gone.
                w.ShowDesktopPage(3); w.logout.PerformClick(); Application.DoEvents();
                check(!w.api.ValidSession() && !File.Exists(Path.Combine(Data.Folder, "session.bin")));
                w.email.Text = mail; w.password.Text = "secret123"; Wait(w.Authenticate(true));
                // The service's error reaches the status line, and no session is left.
                check(!w.api.ValidSession() && w.status.Text == "Аккаунт с этой почтой уже есть. Войди в него.");
                w.email.Text = mail; w.password.Text = "secret123"; Wait(w.Authenticate(false));
                check(w.api.ValidSession() && w.account.Text == "Аккаунт: " + mail);

                // With no subscription, Toggle neither starts the tunnel nor leaves the connection
                // wanted.
                Wait(w.Toggle());
                check(!w.tunnel.Running && !w.wanted && w.status.Text == "Выбери и оплати подписку на сайте, затем нажми «Обновить подписку».");
                string token = Data.Text(w.api.Session, "token");
                // This request activates a subscription for the address. RefreshSubscription must
                // then update the session's subscription and keep the same token.
                w.api.Request("stand-in/subscription", new { email = mail }, false); Wait(w.RefreshSubscription());
                check(Data.Text(w.api.Session, "token") == token && Data.Flag(Data.Child(w.api.Session, "subscription"), "active"));
                // The excluded site is saved as the "sites" text of exceptions.bin.
                w.AddExcludedSite("www.service.example");
                check(Data.Text(Data.Load("exceptions.bin"), "sites") == "www.service.example");
                // The engine stand-in keeps a copy of the config it installed; www.service.example is
                // 127.0.0.1 here, so its /32 neighbour stands in the narrowed AllowedIPs.
                Wait(w.Toggle());
                string installed = File.ReadAllText(Path.Combine(Path.GetTempPath(), "bravaro-services", w.tunnel.ServiceName, "config"));
                check(w.tunnel.Running && w.wanted && installed.Contains("127.0.0.0/32, 127.0.0.2/31") && !installed.Contains("AllowedIPs = 0.0.0.0/0"));

                Wait(w.ReloadServer());
                check(w.serverInfo.Text.StartsWith("Нидерланды · доступен\nЗадержка: ") && w.serverInfo.Text.Contains(" мс\n"));
                Wait(w.MeasureSpeed());
                check(w.speedResult.Text.StartsWith("Скорость скачивания: "));
                Wait(w.Diagnose());
                check(w.diagnosticResult.Text.Contains("Подписка: активна.") && w.diagnosticResult.Text.Contains("VPN: интернет проверен"));
                // The service goes away while the connection is wanted; the next health tick brings
                // it back.
                w.tunnel.Stop(); w.networkDirty = false; w.physicalFingerprint = LinkHealth.PhysicalFingerprint(w.tunnel.Name); w.retryAt = 0;
                // Clearing networkDirty, taking a fresh physical fingerprint and zeroing retryAt
                // make Background see an unchanged network and a retry already due.
                Wait(w.Background());
                check(w.tunnel.Running && w.wanted);
                Wait(w.Toggle());
                // The third Toggle disconnects, and the status line reports it.
                check(!w.tunnel.Running && !w.wanted && w.status.Text == "VPN выключен");

                Wait(w.RefreshDevices());
                // Only this computer is listed, under its default name.
                check(w.deviceRows.Count == 1 && Data.Text(w.deviceRows[0], "device_id") == Data.DeviceId() && Data.Text(w.deviceRows[0], "name") == "Компьютер Windows");
                // Answer types the new name into the dialog's first TextBox before confirming.
                w.deviceList.SelectedIndex = 0; Answer(form => form.Controls.OfType<TextBox>().First().Text = "Ноутбук"); Wait(w.RenameDevice());
                check(Data.Text(w.deviceRows[0], "name") == "Ноутбук");
                // The stand-in refuses vpn/revoke: its error stays on the status line.
                w.deviceList.SelectedIndex = 0; Answer(null); Wait(w.RevokeDevice());
                check(w.status.Text == "Неизвестный запрос." && !Data.Flag(w.deviceRows[0], "blocked"));
                // The first RemoveDevice on an unblocked device blocks it, and the second removes
                // it from the list.
                w.deviceList.SelectedIndex = 0; Answer(null); Wait(w.RemoveDevice());
                bool revoked = Data.Flag(w.deviceRows[0], "blocked");
                w.deviceList.SelectedIndex = 0; Answer(null); Wait(w.RemoveDevice());
                check(revoked && w.deviceRows.Count == 0);

                // Enabled is read between the two saves, so the check shows that the task was
                // created and then deleted.
                w.startup.Checked = true; w.SaveStartup(); bool enabled = StartupSetting.Enabled();
                w.startup.Checked = false; w.SaveStartup();
                check(enabled && !StartupSetting.Enabled() && w.startupMessage.Text.StartsWith("Автозапуск выключен."));

                // Zeroing updateAttempt makes the check due again. Release 0.8.0 is newer, so the
                // inbox gets an update and updates.bin stores the release.
                w.api.Request("stand-in/release", new { version_name = "0.8.0", download_url = release }, false); w.updateAttempt = 0; Wait(w.CheckUpdates(false));
                check(w.inbox.HasUpdate && Data.Text(Data.Child(Data.Load("updates.bin"), "release"), "version_name") == "0.8.0");
                // An equal version offers no update and reports the installed version.
                w.api.Request("stand-in/release", new { version_name = "0.7.6", download_url = release }, false); w.updateAttempt = 0; Wait(w.CheckUpdates(false));
                check(!w.inbox.HasUpdate && w.updateState.Text == "Установлена версия 0.7.6. Новых обновлений нет.");
                // The plain http download fails validation, so the check reports a failure and
                // offers nothing.
                w.api.Request("stand-in/release", new { version_name = "0.9.0", download_url = "http://www.tunnel-app.example/BravaRo.exe" }, false); w.updateAttempt = 0; Wait(w.CheckUpdates(false));
                check(!w.inbox.HasUpdate && w.updateState.Text.StartsWith("Не удалось проверить обновления."));
                // The release is set back to 0.7.6 after the last check.
                w.api.Request("stand-in/release", new { version_name = "0.7.6", download_url = release }, false);
            }
        }

        /// <summary>
        /// Polls every 5 ms while pumping messages. GetResult then rethrows any exception from the
        /// task.
        /// </summary>
        static void Wait(Task task) { while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); } task.GetAwaiter().GetResult(); }

        /// <summary>
        /// Answers the next modal dialog with OK, after fill has typed into it.
        /// </summary>
        static void Answer(Action<Form> fill) {
            // A Windows Forms timer ticks on the UI thread, so it keeps firing inside the dialog's
            // modal loop. It polls every 50 ms and disposes itself after answering one modal form.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate {
                // Setting DialogResult on a modal form closes it with that result.
                foreach (Form form in Application.OpenForms) if (form.Modal) { timer.Dispose(); if (fill != null) fill(form); form.DialogResult = DialogResult.OK; return; }
            };
            timer.Start();
        }
    }
}
