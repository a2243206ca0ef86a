/*
 * Supervises the VPN connection and manages the account's devices for the main window. Background
 * runs one supervision tick: it checks for updates and session validity, watches the physical
 * network, and then either probes the internet and recovers a stopped tunnel or probes through the
 * running tunnel. Diagnose builds a multi-line report inside Perform. The device methods load the
 * account's device list into deviceRows and deviceList, rename, revoke or restore the selected
 * row, and then refresh the list. The busy, pollRunning and healthGeneration fields keep these
 * async steps from overlapping or applying stale results.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace BravaRo{
internal sealed partial class MainWindow:Form{
    private async Task Background(){
        // The update check comes before the busy and poll guards, so it can run even when the rest
        // of the tick is skipped.
        if(!closing && !updateBusy && dailyUpdates.Checked && AppUpdates.Due(Data.Now,updateAttempt))await CheckUpdates(false);
        if(busy||closing||pollRunning||!wanted)return;
        // An expired VPN term or an invalid session ends access and skips the rest of the tick.
        if(vpnExpiry<=Data.Now||!api.ValidSession()){await EndAccess("Доступ закончился. Обнови подписку.");return;}
        // Access is rechecked at most once per 30 Data.Now units, and only when no earlier check
        // is still running.
        if(!accessChecking&&Data.Now-lastAccessCheck>=30){lastAccessCheck=Data.Now;CheckAccess();}
        long now=LinkClock.Now;
        string fingerprint=LinkHealth.PhysicalFingerprint(tunnel.Name);
        if(networkDirty||fingerprint!=physicalFingerprint){
            networkDirty=false;
            // A real fingerprint change cancels any running probe, forgets the confirmed internet
            // state and delays further work by 2 LinkClock units. networkDirty alone only clears
            // the flag.
            if(fingerprint!=physicalFingerprint){
                physicalFingerprint=fingerprint;CancelHealth();lastInternetCheck=0;internetConfirmed=false;recovery.NetworkChanged();retryAt=now+2;
                DiagnosticJournal.Event("network_other");
            }
        }
        // An empty fingerprint means no usable network, so the tick reports it and returns without
        // probing.
        if(fingerprint==""){
            internetConfirmed=false;status.Text=LinkHealth.Message(LinkState.NoNetwork);recovery.NetworkChanged();UpdateView();return;
        }
        if(now<retryAt)return;
        if(!tunnel.Running){
            if(!autoRecover.Checked)return;
            pollRunning=true;int generation=healthGeneration;string token=Data.Text(api.Session,"token");bool internet=false;
            try{
                internet=await Task.Run(()=>InternetCheck.WithoutTunnel());
            }finally{pollRunning=false;}
            if(!wanted||closing||busy||generation!=healthGeneration||token!=Data.Text(api.Session,"token"))return;
            if(!internet){
                // Without internet even outside the tunnel, reconnecting is pointless, so the next
                // attempt waits 15 units.
                retryAt=LinkClock.Now+15;status.Text=LinkHealth.Message(LinkState.NoInternet);UpdateView();return;
            }
            await RecoverTunnel();
            return;
        }
        // Probes run every 30 units while the internet is confirmed and every 6 otherwise. For
        // example, a probe that fails at 100 allows the next one at 106, and one that succeeds at
        // 100 allows the next at 130.
        if(now-lastInternetCheck<(internetConfirmed?30:6))return;
        // The source is stored in healthCancellation so that CancelHealth can stop this probe.
        pollRunning=true;var cancel=new CancellationTokenSource();healthCancellation=cancel;int probeGeneration=healthGeneration;
        try{
            LinkState state=await Task.Run(()=>LinkHealth.Check(tunnel,cancel.Token));
            if(!LinkHealth.Accept(wanted,closing,busy,probeGeneration,healthGeneration,cancel.IsCancellationRequested))return;
            lastInternetCheck=LinkClock.Now;internetConfirmed=state==LinkState.Online;DiagnosticJournal.Probe(internetConfirmed);status.Text=LinkHealth.Message(state);
            // The counter resets on success. The alert fires once after two failures in a row, and
            // the restored notice fires only after that alert.
            failedChecks=internetConfirmed?0:failedChecks+1;
            if(!alertIncident&&failedChecks>=2){alertIncident=true;VpnNotice("Связь VPN не подтверждена",status.Text);}
            else if(alertIncident&&internetConfirmed){alertIncident=false;VpnNotice("Связь восстановлена","Интернет через VPN снова доступен.");}
            // NoNetwork and Dns failures count as network changes rather than tunnel faults. Other
            // failures go to recovery.Observe, which decides whether to rebuild the tunnel.
            if(internetConfirmed)recovery.Reset();
            else if(state==LinkState.NoNetwork||state==LinkState.Dns)recovery.NetworkChanged();
            else if(autoRecover.Checked&&recovery.Observe(LinkClock.Now,false))await RecoverTunnel();
        }catch(OperationCanceledException){
        }catch{
            // Unexpected errors show a retry message only if this probe is still the current
            // generation. Cancellation is silent.
            if(wanted&&!closing&&probeGeneration==healthGeneration)status.Text="Проверка связи не завершена. Повторим автоматически…";
        }finally{
            // A newer probe may already have replaced the source, so the field is cleared only if
            // it still holds this one.
            if(healthCancellation==cancel)healthCancellation=null;
            cancel.Dispose();pollRunning=false;if(!closing)UpdateView();
        }
    }
    private async Task Diagnose(){
        DiagnosticJournal.Event("diagnostic_check");
        // result is set only at the end of the delegate, so if the delegate fails partway the
        // previous diagnostic text stays on screen.
        string result="";await Perform(delegate{
            var lines=new List<string>();
            lines.Add(NetworkInterface.GetIsNetworkAvailable()?"Сеть: сетевой адаптер включён.":"Сеть: нет подключения. Включи Wi-Fi или подключи кабель.");
            if(!api.ValidSession())lines.Add("Аккаунт: войди с почтой и паролем Енота.");
            else{
                // The subscription counts as active only when the flag is set and expires_at is
                // later than now.
                try{api.Refresh();var s=Data.Child(api.Session,"subscription");lines.Add(Data.Flag(s,"active")&&Data.Number(s,"expires_at")>Data.Now?"Подписка: активна.":"Подписка: выбери тариф и оплати на сайте.");}catch{lines.Add("Аккаунт: API не отвечает из текущей сети. Данные подписки не удалось обновить.");}
                try{
                    var r=api.Request("vpn/servers",null,true);bool ok=false;
                    // Only entries with id "nl" are considered, and the last match wins. If no
                    // entry matches, the server is reported as unconfirmed.
                    foreach(object item in (System.Collections.IEnumerable)r["servers"])if(Data.Text(Data.Obj(item),"id")=="nl")ok=Data.Flag(Data.Obj(item),"available");
                    lines.Add(ok?"Сервер: служебная проверка успешна.":"Сервер: доступность не подтверждена. Повтори проверку позже.");
                }catch{lines.Add("Сервер: сведения недоступны из текущей сети.");}
            }
            // The internet test goes through the tunnel when it runs and bypasses it otherwise.
            if(tunnel.Running)lines.Add(InternetCheck.ThroughTunnel(tunnel.Name)?"VPN: интернет проверен, можно пользоваться.":"VPN: интернет не подтверждён. Переподключись; если не поможет, проверь интернет с выключенным VPN.");
            else lines.Add(InternetCheck.WithoutTunnel()?"Интернет: HTTPS-проверка успешна. Для VPN нажми «Подключить VPN».":"Интернет: HTTPS-проверка не прошла. Проверь сайты в браузере и свою сеть.");
            result=string.Join("\n",lines);
        },"Проверка подключения завершена.");
        if(result!="")diagnosticResult.Text=result;
    }
    private async void Devices(){
        // The list refreshes only on the second tab, outside test mode, with a valid session and
        // no other work running.
        if(Data.TestMode||pages.SelectedIndex!=1||!api.ValidSession()||busy)return;
        await RefreshDevices();
    }
    private async Task ReloadDevices(){
        if(busy||!api.ValidSession())return;
        busy=true;UpdateView();
        try{
            Dictionary<string,object> response=await Task.Run(()=>api.Request("vpn/devices",null,true));
            var rows=new List<Dictionary<string,object>>();
            // Rows whose device_id is not exactly 32 lowercase hex characters are dropped. Because
            // every kept row becomes one list item, deviceRows indexes match deviceList indexes.
            if(response.ContainsKey("devices"))foreach(object item in (System.Collections.IEnumerable)response["devices"]){Dictionary<string,object> device=Data.Obj(item);if(Regex.IsMatch(Data.Text(device,"device_id"),"^[a-f0-9]{32}$"))rows.Add(device);}
            // Taken before blocked devices are appended, so the usage line counts only active
            // devices.
            int activeCount=rows.Count;
            if(response.ContainsKey("blocked_devices"))foreach(object item in (System.Collections.IEnumerable)response["blocked_devices"]){Dictionary<string,object> device=Data.Obj(item);if(Regex.IsMatch(Data.Text(device,"device_id"),"^[a-f0-9]{32}$"))rows.Add(device);}
            deviceRows=rows;
            // Records which user the loaded list belongs to.
            deviceAccount=Data.Text(Data.Child(api.Session,"user"),"id");
            deviceList.Items.Clear();
            foreach(Dictionary<string,object> device in rows){
                string label=Data.Text(device,"name");bool self=Data.Text(device,"device_id")==Data.DeviceId();
                // The fallback number is the row's position in the whole list. An unnamed third
                // row reads "Устройство 3" even if the rows before it have names.
                if(label=="")label=Data.Flag(device,"invited")?Data.Text(device,"label"):self?"Этот компьютер":"Устройство "+(deviceList.Items.Count+1);
                deviceList.Items.Add(label+(self?" · это устройство":"")+(Data.Flag(device,"blocked")?" · доступ отозван":""));
            }
            // For example, 2 active devices, 1 blocked device and a limit of 5 give "Мест занято:
            // 2 из 5".
            deviceUsage.Text="Мест занято: "+activeCount+" из "+Data.Number(response,"device_limit")+(rows.Count==0?". Устройства появятся после первого подключения.":"");
        }catch(Exception error){deviceRows.Clear();deviceList.Items.Clear();deviceUsage.Text="Список не обновлён. "+Friendly(error);
        }finally{busy=false;UpdateView();}
    }
    private async Task RenameSelectedDevice(){
        if(busy)return;
        Dictionary<string,object> row=SelectedDevice();
        if(row==null){status.Text="Выбери устройство в списке.";return;}
        string newName;
        // Cancelling the modal dialog returns before any request is made. The entered name is
        // trimmed and limited to 40 characters.
        using(var form=new Form()){
            form.Text="Имя устройства";form.Width=390;form.Height=175;form.StartPosition=FormStartPosition.CenterParent;form.FormBorderStyle=FormBorderStyle.FixedDialog;form.MaximizeBox=false;form.MinimizeBox=false;
            TextBox name=new TextBox(){Left=15,Top=18,Width=340,MaxLength=40,Text=Data.Text(row,"name")};Button save=new Button(){Text="Сохранить",Left=130,Top=65,Width=105,DialogResult=DialogResult.OK},cancel=new Button(){Text="Отмена",Left=245,Top=65,Width=105,DialogResult=DialogResult.Cancel};form.Controls.AddRange(new Control[]{name,save,cancel});form.AcceptButton=save;form.CancelButton=cancel;
            if(form.ShowDialog(this)!=DialogResult.OK)return;
            newName=name.Text.Trim();
        }
        // The list is reloaded after the rename whether or not the request succeeded.
        await Perform(delegate{api.Request("vpn/device-name",new{device_id=Data.Text(row,"device_id"),name=newName},true);},"Имя устройства сохранено.");await RefreshDevices();
    }
    private async Task RevokeDevice(){
        Dictionary<string,object> row=SelectedDevice();if(row==null)return;string name=Data.Text(row,"name");
        Dictionary<string,object> subscription=Data.Child(api.Session,"subscription");
        // The warning text depends on the subscription's member_role.
        string member=Data.Text(subscription,"member_role"),notice=member=="family"?"У ребёнка останется доступ по семейному приглашению.":member=="gift"?"Дарёный доступ больше не сможет войти.":"На этом компьютере снова будет нужен вход по ссылке.";
        if(MessageBox.Show(this,"Отозвать доступ «"+name+"»? "+notice,"Есть Енот",MessageBoxButtons.OKCancel,MessageBoxIcon.Warning)!=DialogResult.OK)return;
        // self is decided before the request, from the row chosen at confirmation.
        bool self=Data.Text(row,"device_id")==Data.DeviceId(),revoked=false;
        await Perform(delegate{
            string id=Data.Text(row,"device_id");
            api.Request("vpn/revoke",new{device_id=id},true);
            // Revoking this computer clears wanted before stopping the tunnel, so Background
            // returns early instead of reconnecting it.
            if(id==Data.DeviceId()){wanted=false;recovery.Reset();tunnel.Stop();}
            revoked=true;
        },"");
        // A failed or skipped request keeps Perform's status text and the list as it is.
        if(!revoked)return;
        if(self){status.Text="Отозван доступ этого устройства. Войди снова, если нужно продолжить.";
        }else{status.Text="Выбранное устройство отключено и удалено.";}
        await RefreshDevices();
    }
    private async Task RestoreDevice(){
        Dictionary<string,object> row=SelectedDevice();if(row==null)return;
        // The device is restored through the API, and the list is then reloaded to show its new
        // state.
        await Perform(delegate{api.Request("vpn/restore",new{device_id=Data.Text(row,"device_id")},true);},"Доступ устройства восстановлен. Появится в списке после новой привязки.");
        await RefreshDevices();
    }
}}
