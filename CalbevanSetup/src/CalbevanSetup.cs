/*
 * A Windows Forms installer that, on one button click, installs a bundled VPN component from an
 * embedded MSI and the app from embedded resources, then puts a desktop shortcut in place. The
 * click handler runs Install on a worker thread; Install unpacks resources into a locked-down
 * temporary folder and checks the MSI's SHA-256 digest before msiexec runs. It then copies the app
 * and licence into Program Files and creates the shortcut through the WScript.Shell COM object.
 * The busy and installed flags, shared between the click and closing handlers, block re-entry and
 * closing during work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class CalbevanSetup : Form {
    Button install;
    Label status;
    bool busy;
    bool installed;

    CalbevanSetup() {
        Text = "Установка Енот VPN";
        ClientSize = new Size(510, 295);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        BackColor = Color.FromArgb(16, 21, 18);
        ForeColor = Color.FromArgb(242, 246, 236);
        Font = new Font("Segoe UI", 11);
        StartPosition = FormStartPosition.CenterScreen;
        // The logo is copied into a new Bitmap because an Image from Image.FromStream needs its
        // stream kept open, and this stream is disposed at once.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalbevanLogo"))
        using (var image = Image.FromStream(s)) Controls.Add(new PictureBox{Image=new Bitmap(image),SizeMode=PictureBoxSizeMode.Zoom,Left=25,Top=20,Width=48,Height=48});
        Controls.Add(new Label{Text="Енот VPN для Windows",Font=new Font("Segoe UI",21),Left=85,Top=22,Width=410,Height=45});
        Controls.Add(new Label{Text="Установит Енота и официальный компонент VPN.\nWindows 10 / 11 · Intel / AMD, 64 бит.\nПосле установки появится ярлык на рабочем столе.",Left=28,Top=79,Width=455,Height=78});
        // ForeColor takes the form's dark background colour, so the text on the light button is
        // dark.
        install=new Button{Text="Установить Енот",Left=28,Top=173,Width=454,Height=45,BackColor=Color.FromArgb(196,248,120),ForeColor=BackColor,FlatStyle=FlatStyle.Flat};
        Controls.Add(install);
        status=new Label{Text="Первая версия для проверки подключения.",Left=28,Top=232,Width=455,Height=53};
        Controls.Add(status);
        // The lambda is async so Install runs on the thread pool while the UI stays live. The code
        // after await and the catch block run back on the UI thread and may touch controls. After
        // success, the same button closes the form.
        install.Click += async (s,e) => {
            if (installed) { Close(); return; }
            if (busy) return;
            busy=true; install.Enabled=false; status.Text="Устанавливаем. Не закрывай окно…";
            try { await Task.Run(() => Install()); status.Text="Готово! Открой ярлык «Енот VPN» на рабочем столе."; install.Text="Закрыть"; install.Enabled=true; busy=false; installed=true; }
            catch (Exception ex) { status.Text=ex.Message; install.Enabled=true; busy=false; }
        };
        // Closing is refused while an install runs, so the window cannot vanish mid-install.
        FormClosing += (s,e) => { if (busy) e.Cancel=true; };
    }
    /// <summary>
    /// Any existing ACL on the folder is replaced by a protected one. It inherits nothing from the
    /// parent and grants full control only to Administrators and SYSTEM, passed down to child
    /// folders and files. A folder that is a reparse point is rejected before any rights are set.
    /// </summary>
    static void Secure(string folder) {
        Directory.CreateDirectory(folder);
        if ((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0) throw new Exception("Неверная папка установки.");
        var security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false);
        foreach (var sid in new[]{new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null)})
            security.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
        Directory.SetAccessControl(folder,security);
    }
    /// <summary>
    /// FileMode.CreateNew makes this throw if the destination already exists.
    /// </summary>
    static void Extract(string resource, string destination) {
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (var output = new FileStream(destination,FileMode.CreateNew,FileAccess.Write)) { if (input==null) throw new Exception("Установщик повреждён."); input.CopyTo(output); }
    }
    static void Install() {
        // ARM64 Windows is rejected even though it reports a 64-bit OS.
        if (!Environment.Is64BitOperatingSystem || Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")=="ARM64")
            throw new Exception("Эта версия предназначена для Windows x64, Intel / AMD.");
        string baseFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"BravaRo-Setup");
        Secure(baseFolder);
        // A GUID in "N" format gives 32 hex digits with no hyphens, so each run gets its own work
        // folder.
        string work=Path.Combine(baseFolder,Guid.NewGuid().ToString("N"));
        Secure(work);
        try {
        string msi=Path.Combine(work,"amneziawg.msi");
        Extract("EngineMsi",msi);
        using (var sha=SHA256.Create()) using (var stream=File.OpenRead(msi))
        { string hash=BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant(); if (hash != "a1b48ea8699cd347832a3691d832004574ef8ad65bcf887611ac8acb99b7de8b") throw new Exception("Проверка VPN-компонента не прошла. Установка остановлена."); }
        string engine=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AmneziaWG","amneziawg.exe");
        // msiexec runs only when the engine executable is missing, so an existing install is
        // reused.
        if (!File.Exists(engine)) {
            var p=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"msiexec.exe"),"/i \""+msi+"\" /qn /norestart DO_NOT_LAUNCH=1"){UseShellExecute=false,CreateNoWindow=true};
            // The wait is capped at 180000 ms, three minutes. Exit code 3010 is msiexec's
            // success-but-reboot-needed code and counts as success.
            using (var msiexec=Process.Start(p)) { if (!msiexec.WaitForExit(180000)) throw new Exception("Установка компонента ещё выполняется. Дождись её завершения и повтори."); if (msiexec.ExitCode!=0 && msiexec.ExitCode!=3010) throw new Exception("Не удалось установить VPN-компонент. Код "+msiexec.ExitCode+"."); }
        }
        if (!File.Exists(engine) || !File.Exists(Path.Combine(Path.GetDirectoryName(engine),"awg.exe"))) throw new Exception("Компонент AmneziaWG установлен не полностью.");
        string app=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"BravaRo");
        Directory.CreateDirectory(app);
        if ((File.GetAttributes(app)&FileAttributes.ReparsePoint)!=0) throw new Exception("Неверная папка приложения.");
        string exe=Path.Combine(work,"BravaRo.exe"); Extract("CalbevanApp",exe);
        // Files are first extracted to the protected work folder, then copied over any earlier
        // copy in the app folder.
        File.Copy(exe,Path.Combine(app,"BravaRo.exe"),true);
        string licence=Path.Combine(work,"AmneziaWG-LICENSE.txt"); Extract("EngineLicense",licence);
        File.Copy(licence,Path.Combine(app,"AmneziaWG-LICENSE.txt"),true);
        var shellType=Type.GetTypeFromProgID("WScript.Shell"); object shell=Activator.CreateInstance(shellType);
        // WScript.Shell is driven by late-bound reflection calls.
        object shortcut=shellType.InvokeMember("CreateShortcut",BindingFlags.InvokeMethod,null,shell,new object[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Енот VPN.lnk")});
        var shortcutType=shortcut.GetType();
        // The ",0" suffix selects the first icon inside the executable.
        shortcutType.InvokeMember("TargetPath",BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(app,"BravaRo.exe")}); shortcutType.InvokeMember("WorkingDirectory",BindingFlags.SetProperty,null,shortcut,new object[]{app}); shortcutType.InvokeMember("IconLocation",BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(app,"BravaRo.exe")+",0"}); shortcutType.InvokeMember("Save",BindingFlags.InvokeMethod,null,shortcut,null);
        } finally { string full=Path.GetFullPath(work); string root=Path.GetFullPath(baseFolder)+Path.DirectorySeparatorChar; if (full.StartsWith(root,StringComparison.OrdinalIgnoreCase) && (File.GetAttributes(work)&FileAttributes.ReparsePoint)==0) Directory.Delete(full,true); }
    }
    /// <summary>
    /// STAThread is needed for Windows Forms on the main thread.
    /// </summary>
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new CalbevanSetup()); }
}
