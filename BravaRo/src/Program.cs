/*
 * Routes the command line to one of several start modes, then, for a normal launch, runs the main
 * window as a single elevated instance. A `--test` run returns the test result, and
 * `--startup-status` prints whether startup is enabled. `--ui-smoke` and `--preview` open a hidden
 * window that keeps its state in a folder beside the given output file. The `MainWindow` part
 * handles blocking and restoring devices, the power button, periodic access checks, tunnel
 * recovery and update steps. These handlers coordinate through the `busy`, `wanted`, `closing`,
 * `healthGeneration` and `recoveryConfig` fields and `api.Session`.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace BravaRo {
    static class Program {
        [STAThread]
        static int Main(string[] args) {
            // TLS 1.2 is set before any mode runs, so every web request made through
            // `ServicePointManager`-based classes uses it.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Tests and the startup-status query run before the administrator check, so they work
            // without elevation.
            if (args.Length > 0 && args[0] == "--test")
                return Tests.Run();
            if (args.Length == 1 && args[0] == "--startup-status") {
                // Any exception from reading the startup setting is reported as Task Scheduler
                // being unavailable, with exit code 1.
                try { Console.WriteLine("Startup enabled: " + StartupSetting.Enabled()); return 0; }
                catch { Console.WriteLine("Task Scheduler is unavailable in this execution context."); return 1; }
            }
            // Visual styles and text rendering must be configured before any form is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--ui-smoke") {
                // `ThrowException` makes UI-thread exceptions propagate to the catch below instead
                // of showing the default error dialog, so failures land in the result file.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
                Data.TestMode = true;
                // The state folder sits beside the result file, for example args[1] =
                // `C:\out\r.txt` gives `C:\out\smoke-state`.
                Data.Folder = Path.Combine(Path.GetDirectoryName(args[1]), "smoke-state");
                try {
                    using (MainWindow smoke = new MainWindow(true)) {
                        smoke.ShowInTaskbar = false;
                        // Zero opacity and no taskbar button keep the window invisible while it is
                        // still shown and fully created; `DoEvents` lets pending messages run
                        // before the check.
                        smoke.Opacity = 0;
                        smoke.Show();
                        Application.DoEvents();
                        smoke.DesktopSmoke();
                        smoke.Hide();
                    }
                    // The result file gets either the success text or the exception text, and the
                    // exit code is 0 or 1 to match.
                    File.WriteAllText(args[1], "Desktop window lifecycle passed.");
                    return 0;
                } catch (Exception error) {
                    File.WriteAllText(args[1], error.ToString());
                    return 1;
                }
            }
            if (args.Length == 2 && args[0] == "--preview") {
                // Unlike the smoke run, preview has no catch, so an exception ends the process.
                Data.TestMode = true; Data.Folder = Path.Combine(Path.GetDirectoryName(args[1]), "preview-state");
                using (MainWindow preview = new MainWindow(true)) {
                    preview.ShowInTaskbar = false; preview.Opacity = 0;
                    preview.Show(); Application.DoEvents();
                    preview.Preview(args[1]); preview.Hide();
                }
                return 0;
            }
            // A normal launch needs administrator rights; without them it shows a message and
            // exits with 1.
            if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
                MessageBox.Show("Для управления VPN нужно разрешение Windows. Запусти Енота от имени администратора.", "Енот VPN");
                return 1;
            }
            bool created;
            // The mutex name includes the user's SID in the `Local` namespace, so there is one
            // instance per user per session; `created` is false when another instance owns it.
            using (Mutex single = new Mutex(true, @"Local\BravaRo-" + WindowsIdentity.GetCurrent().User.Value, out created)) {
                if (!created) {
                    MessageBox.Show("Енот VPN уже запущен.");
                    return 0;
                }
                // `Application.Run` is inside the `using`, so the mutex is held until the main
                // window closes.
                Application.Run(new MainWindow(false));
            }
            return 0;
        }
    }

    sealed partial class MainWindow : Form {
        /// <summary>
        /// Device ids are escaped before being put into an API path segment.
        /// </summary>
        static string UrlPart(string value) { return Uri.EscapeDataString(value); }
        private async Task BlockOrRestoreDevice() {
            // The selected device's `blocked` flag decides whether this restores or revokes it;
            // both paths ask for confirmation and then reload the device list.
            if (busy) return; Dictionary<string, object> row = SelectedDevice();
            if (row == null) { status.Text = "Выбери устройство в списке."; return; }
            if (Data.Flag(row, "blocked")) {
                if (MessageBox.Show(this, "Восстановить доступ? После этого включи VPN на устройстве. Нужны активная подписка и свободное место.", "Восстановление доступа", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                await Perform(delegate { api.Request("vpn/devices/" + UrlPart(Data.Text(row, "id")) + "/restore", "{}"); }, "Доступ восстановлен. Включи VPN на устройстве."); await RefreshDevices();
                return;
            }
            if (MessageBox.Show(this, "Отозвать доступ «" + deviceList.SelectedItem + "»? Место освободится. Устройство не подключится до восстановления доступа. Для приглашённого пользователя потребуется новое приглашение.", "Отзыв доступа", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            await Perform(delegate { api.Request("vpn/devices/" + UrlPart(Data.Text(row, "id")) + "/block", "{}"); }, "Устройство отключено.");
            await RefreshDevices();
        }
        private async void PowerButtonClick(object s, EventArgs e) {
            // The login page opens only when there is no valid session and the tunnel is neither
            // running nor wanted, so a running tunnel can still be switched off without a session.
            if (!api.ValidSession() && !tunnel.Running && !wanted) {
                ShowDesktopPage(3); email.Focus(); return;
            }
            if (NeedsSubscription()) { ShowDesktopPage(1); return; }
            await Toggle();
        }
        private IEnumerable<Control> Children(Control parent) {
            // Yields only direct child controls, not nested ones.
            foreach (Control child in parent.Controls) yield return child;
        }
        private async void CheckAccess() {
            // `accessChecking` keeps checks from overlapping, since this async void method can be
            // triggered again while one is still awaiting.
            if (accessChecking || !wanted || !api.ValidSession()) return;
            accessChecking = true;
            // A copy of the session, the token and `healthGeneration` are captured so that changes
            // made while the background requests run can be detected afterwards.
            Dictionary<string, object> session = new Dictionary<string, object>(api.Session);
            string token = Data.Text(session, "token"); int revision = healthGeneration;
            bool invalid = false;
            try {
                Dictionary<string, object>[] result = await Task.Run<Dictionary<string, object>[]>(delegate() {
                    // A separate `Api` instance built on the snapshot keeps the worker thread away
                    // from the window's own `api` object.
                    Api backgroundApi = new Api { Background = true, Session = session };
                    Dictionary<string, object> account = backgroundApi.Request("me", null, true);
                    Dictionary<string, object> registry = backgroundApi.Request("vpn/devices", null, true);
                    return new Dictionary<string, object>[] { account, registry };
                });
                // The result is discarded if VPN was turned off, the window is closing, another
                // operation is busy, the health generation moved on or the token changed.
                if (!wanted || closing || busy || revision != healthGeneration || Data.Text(api.Session, "token") != token) return;
                if (DeviceAccess.Blocked(result[1], Data.DeviceId())) {
                    DiagnosticJournal.Event("device_revoked");
                    await EndAccess("Доступ устройства отозван. Восстанови доступ в списке устройств."); return;
                }
                if (!Data.Flag(Data.Child(result[0], "subscription"), "active")) {
                    await EndAccess("Подписка недоступна. VPN отключён."); return;
                }
                // The account response becomes the new session, so the token and its expiry from
                // the snapshot are copied into it before saving.
                result[0]["token"] = session["token"];
                result[0]["token_expires_at"] = session["token_expires_at"];
                api.Session = result[0]; Data.Save("session.bin", api.Session); UpdateView();
            } catch (SessionRejectedException) { invalid = true; } catch { } finally {
                accessChecking = false;
            }
            // The same staleness checks are repeated because state may have changed while the
            // requests ran.
            if (invalid && wanted && !closing && !busy && revision == healthGeneration && Data.Text(api.Session, "token") == token) {
                api.Session = Data.Obj(null); Data.Delete("session.bin");
                await EndAccess("Войди в аккаунт Енота снова.");
            }
        }
        private async Task RecoverTunnel() {
            if (busy || closing || !wanted || recoveryConfig == null) return;
            // When access has expired or the session is invalid, the tunnel is shut down rather
            // than restarted.
            if (vpnExpiry <= Data.Now || !api.ValidSession()) { await EndAccess("Доступ закончился. Обнови подписку."); return; }
            CancelHealth();
            recovering = true; busy = true; DiagnosticJournal.Event("recovery_start"); status.Text = "Восстанавливаем подключение…"; UpdateView();
            try {
                // The restart runs off the UI thread; `busy` blocks other handlers until it
                // finishes.
                await Task.Run(RestartTunnel);
                // The next retry time uses the failure delay even after a successful restart.
                retryAt = LinkClock.Now + recovery.FailedDelay(); lastInternetCheck = 0;
                // `wanted` may have been cleared during the restart, so the status text is chosen
                // afterwards.
                status.Text = wanted ? "Подключение перезапущено. Проверяем интернет…" : "VPN выключен";
            } catch (Exception error) {
                DiagnosticJournal.Event("recovery_failed");
                retryAt = LinkClock.Now + recovery.FailedDelay();
                status.Text = wanted ? "Повторим подключение автоматически. " + Friendly(error) : "VPN выключен";
            } finally {
                // The flags are cleared in every outcome; `UpdateView` is skipped while the window
                // is closing.
                busy = false; recovering = false; if (!closing) UpdateView();
            }
        }
        private async Task EndAccess(string message) {
            // Clearing wanted and recoveryConfig first stops CheckAccess and RecoverTunnel from
            // restarting the tunnel while it is being shut down.
            wanted = false; CancelHealth(); recovery.Reset(); recoveryConfig = null;
            await Perform(delegate { tunnel.Stop(); }, message);
        }
        private async Task NextUpdateStep() {
            // When a newer release is already known, it is validated before its download link
            // opens; otherwise a fresh update check runs, and the inbox is repainted in both
            // cases.
            if (release != null && AppUpdates.Newer(release)) {
                try { AppUpdates.Validate(release); Open(Data.Text(release, "download_url")); }
                catch { status.Text = "Не удалось проверить файл обновления. Проверь обновления ещё раз."; }
            } else await CheckUpdates(true);
            PaintInbox();
        }
    }
}
