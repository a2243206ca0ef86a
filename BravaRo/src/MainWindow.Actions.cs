/*
 * Runs the main window's user actions: update checks, reloading server details, the speed test,
 * sign-in and turning the VPN on or off. Every action except the update check sends its blocking
 * work through Perform. Perform runs that work on a thread-pool task, uses the shared busy flag to
 * block a second action, and writes progress or the outcome to the status label. Values produced
 * on the background task are held in locals and applied to controls after the await. Update checks
 * use their own updateBusy flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravaRo
{
internal sealed partial class MainWindow : Form
{
    async Task CheckUpdates(bool manual)
    {
        // Manual calls skip the daily-setting and AppUpdates.Due tests, but they still stop when
        // the window is closing or a check is already running.
        if (closing || updateBusy || !manual && (!dailyUpdates.Checked || !AppUpdates.Due(Data.Now, updateAttempt)))
            return;
        updateBusy = true;
        checkUpdates.Enabled = false;
        updateAttempt = Data.Now;
        updateState.Text = "Проверяем новую версию…";
        try
        {
            // The attempt time is saved with the previous release data before fetching, so the
            // attempt stays recorded even if the fetch throws.
            Data.Save("updates.bin", new Pair<long, Dictionary<string, object>>(updateAttempt, release));
            Dictionary<string, object> result = await Task.Run(() => AppUpdates.Fetch());
            // The window can close during the fetch, and touching disposed controls would throw.
            if (closing || IsDisposed) return;
            release = result;
            Data.Save("updates.bin", new Pair<long, Dictionary<string, object>>(updateAttempt, release));
            updateState.Text = "Установлена версия 0.7.6. Новых обновлений нет.";
            PaintUpdate();
            if (manual && !AppUpdates.Newer(release)) MessageBox.Show("Установлена последняя версия Енота: 0.7.6", "Обновление Енот VPN");
        }
        catch
        {
            if (closing || IsDisposed) return;
            updateState.Text = "Не удалось проверить обновления. Проверь интернет и повтори проверку.";
            PaintUpdate();
            if (manual) MessageBox.Show(updateState.Text, "Обновление Енот VPN");
        }
        finally
        {
            updateBusy = false;
            // updateBusy is always cleared, but controls are touched only while the window still
            // exists.
            if (!closing && !IsDisposed)
            {
                checkUpdates.Enabled = true;
                PaintInbox();
            }
        }
    }

    async Task ReloadServer()
    {
        string text = null;
        await Perform(delegate
        {
            Dictionary<string, object> response = api.Request("vpn/servers", null, true);
            object value; if (!response.TryGetValue("servers", out value)) throw new Exception("Список серверов пока недоступен. Обнови API.");
            Dictionary<string, object> chosen = null;
            // The last entry whose id is "nl" wins. Each item is converted with Data.Obj before
            // its id is read.
            foreach (object item in (System.Collections.IEnumerable)value) { Dictionary<string, object> server = Data.Obj(item); if (Data.Text(server, "id") == "nl") chosen = server; }
            if (chosen == null) throw new Exception("Сервер не найден.");
            string ping = "нет данных";
            // Latency is measured only when the server's advertised probe host and port match
            // these fixed values. A connect that fails or takes longer than 2000 ms leaves ping as
            // "нет данных".
            if (Data.Text(chosen, "probe_host") == "203.0.113.10" && Data.Number(chosen, "probe_port") == 22)
            {
                try { var timer = Stopwatch.StartNew(); using (var tcp = new TcpClient()) { var wait = tcp.BeginConnect("203.0.113.10", 22, null, null); using (wait.AsyncWaitHandle) { if (!wait.AsyncWaitHandle.WaitOne(2000)) throw new Exception(); tcp.EndConnect(wait); } ping = timer.ElapsedMilliseconds + " мс"; } } catch { }
            }
            text = "Нидерланды · " + (Data.Flag(chosen, "available") ? "доступен" : "нет подтверждения доступности") + "\nЗадержка: " + ping + "\nЗагрузка процессора: " + Metric(chosen, "cpu_percent", "%") + " · память: " + Metric(chosen, "memory_percent", "%");
        }, "Сведения о сервере обновлены.");
        // text stays null if the work threw or Perform returned early because busy was set, so the
        // label keeps its old content.
        if (text != null) serverInfo.Text = text;
    }

    async Task MeasureSpeed()
    {
        if (busy) return;
        if (!tunnel.Running)
        {
            status.Text = "Сначала подключи VPN.";
            return;
        }
        speedResult.Text = "Измеряем скорость скачивания через VPN…";
        double value = 0;
        await Perform(delegate
        {
            if (!tunnel.Handshake()) throw new Exception("Дождись подтверждения VPN-соединения.");
            value = api.SpeedTest();
        }, "Тест завершён.");
        // value stays 0 on failure, and status.Text then holds the error from Friendly. For
        // example, 12.5 prints as "12,5" under ru-RU.
        if (value > 0) speedResult.Text = "Скорость скачивания: " + value.ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")) + " Мбит/с\nОценка через VPN по загрузке 2 МБ. Скорость может меняться.";
        else if (tunnel.Running) speedResult.Text = "Скорость не измерена. " + status.Text;
    }

    async Task Authenticate(bool create)
    {
        string mail = email.Text, secret = password.Text;
        // The trimmed email must be non-empty and the password 6 to 256 characters long. A
        // 5-character password shows the too-short message and focuses the password box.
        if (mail.Trim() == "" || secret.Length < 6 || secret.Length > 256)
        {
            status.Text = mail.Trim() == "" ? "Укажи электронную почту." : (secret.Length < 6 ? "Пароль слишком короткий. Введи минимум 6 символов." : "Пароль слишком длинный. Максимум 256 символов.");
            if (mail.Trim() == "") email.Focus(); else password.Focus();
            return;
        }
        // The box is cleared before the request, so it is empty whether or not sign-in succeeds.
        password.Clear();
        await Perform(delegate { wanted = false; recovery.Reset(); tunnel.Stop(); api.Login(create, mail, secret); }, create ? "Аккаунт создан. Выбери подписку на сайте." : "Вход выполнен.");
        // Perform swallows errors, so the session check decides whether to continue.
        if (!api.ValidSession()) return;
        ShowDesktopPage(0);
        await RefreshDevices();
    }

    async Task Perform(Action work, string success)
    {
        // A second call while busy returns without running work or changing the status.
        if (busy) return;
        CancelHealth();
        busy = true;
        UpdateView();
        status.Text = "Подождите…";
        // Any exception becomes status text through Friendly, and finally clears busy even when
        // the work throws.
        try { await Task.Run(work); status.Text = success; }
        catch (Exception error) { status.Text = Friendly(error); }
        finally { busy = false; UpdateView(); }
    }

    async Task Toggle()
    {
        // While recovering, stopping only clears intent and resets recovery; Perform is not called
        // here.
        if (recovering)
        {
            DiagnosticJournal.Event("manual_stop");
            wanted = false;
            CancelHealth();
            recovery.Reset();
            status.Text = "Отключаем VPN…";
            return;
        }
        if (tunnel.Running || wanted)
        {
            DiagnosticJournal.Event("manual_stop");
            wanted = false;
            CancelHealth();
            recovery.Reset();
            await Perform(delegate { wanted = false; recovery.Reset(); tunnel.Stop(); }, "VPN выключен");
            return;
        }
        DiagnosticJournal.Event("connect_request");
        // Health counters are reset before a new connection so checks start fresh.
        retryAt = 0; lastInternetCheck = 0; internetConfirmed = false; failedChecks = 0; alertIncident = false; alertStarted = Data.Now;
        // RecordAttempt runs only if StartTunnel did not throw.
        await Perform(delegate { recovery.Reset(); StartTunnel(); recovery.RecordAttempt(); }, "VPN запущен. Проверяем доступ в интернет…");
    }
}
}
