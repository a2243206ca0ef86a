/*
 * Declares the shared state of the main window form: controls for sign-in, server choice, speed
 * test, devices, exclusions, updates and alerts, together with flags, counters and timestamps that
 * the form's methods read and write. It also imports two user32 functions for native window
 * messaging.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BravaRo {
  internal sealed partial class MainWindow:Form {
    Label account,subscription,status,serverInfo,speedResult,subscriptionSummary;
    ComboBox serverChoice;
    Button serverRefresh,speed,login,register,connect,refresh,logout;
    TextBox email,password;
    FlowLayoutPanel loginGroup;
    TabControl pages; TextBox exceptions; Button saveExceptions; Label exceptionMessage;
    long lastInternetCheck;
    bool internetConfirmed;
    /// <summary>
    /// Marking these volatile means each read sees the latest write from any thread, since the
    /// value is not cached per thread.
    /// </summary>
    volatile bool wanted; bool recovering;
    string recoveryConfig;
    List<System.Net.IPAddress> recoveryExcluded;
    CheckBox autoRecover;
    Button diagnose;
    Label diagnosticResult;
    CheckBox alerts;
    NotifyIcon alertIcon;
    int failedChecks;
    bool alertIncident;
    long alertStarted;
    CheckBox startup;
    Button saveStartup;
    Label startupMessage;
    TableLayoutPanel root;
    Button updateBanner,checkUpdates;
    Label updateState;
    CheckBox dailyUpdates;
    bool updateBusy;
    /// <summary>
    /// A string-to-object map is the shape that JavaScriptSerializer, imported above, gives for a
    /// JSON object.
    /// </summary>
    Dictionary<string,object> release;
    long updateAttempt;
    bool busy,closing;
    long vpnExpiry;
    Label deviceUsage;
    ListBox deviceList;
    Button renameDevice,removeDevice,refreshDevices;

    Panel desktop,sidebar,home,content;
    FlowLayoutPanel accountPage,devicesPage,desktopHelp;
    Label subCardTitle,desktopTitle,stateTitle,stateDot,stateDetail,powerCaption;
    Label footNote,cardSubscription,cardDevices,brandLabel;
    DesktopPanel subCard,deviceCard;
    PictureBox mascot;
    RecoverySwitch recoverySwitch;
    Button country;
    Image normalMascot,ticketMascot;
    Button minimize,maximize,closeWindow;
    int desktopPage;
    bool previewConnected;
    bool shellLayout;

    InboxButton inbox;
    DesktopPanel inboxPanel;
    Label inboxHeading,inboxBody;
    Button inboxAction,inboxClose;
    bool pollRunning,accessChecking;
    /// <summary>
    /// Also volatile, so a write on one thread is visible to reads on other threads without a lock.
    /// </summary>
    volatile bool networkDirty;
    int healthGeneration;
    long retryAt,lastAccessCheck;
    /// <summary>
    /// Cancelling this source signals its token to any operation that observes it.
    /// </summary>
    CancellationTokenSource healthCancellation;

    FlowLayoutPanel exceptionsUi,siteRows;
    Label exclusionsHelp,exclusionsNotice;
    Button exclusionsHelpButton;
    TextBox siteInput;
    bool exclusionsExpanded;

    /// <summary>
    /// Releases mouse capture from whichever window in the current thread holds it.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="ReleaseCapture")] static extern bool ReleaseCapture();
    /// <summary>
    /// Sends message msg with parameters w and l to window h and waits for its result.
    /// </summary>
    [DllImport("user32.dll",EntryPoint="SendMessage")] static extern IntPtr SendMessage(IntPtr h,int msg,IntPtr w,IntPtr l);
    }
}
