/*
 * Keeps a borderless toolbar window attached to a running voice call app's window and mirrors
 * audio mode values that a background service shares through registry values under
 * GlobalDefinitions.AppSyncKey. The constructor parses command-line switches, claims a
 * machine-wide named mutex, reads the current mode values, and schedules registry monitors whose
 * change events update the toolbar buttons through OnRegistryKeyChanged. Clicks and menu picks
 * write new values back, usually stopping the matching monitor around the write so the follower
 * does not handle its own change. After loading, FollowWindow positions the toolbar, starts a
 * per-app timer that decides whether the call has ended, and hooks window events of the app's
 * process so SetFollowerPosition can track moves. Startup failures and end-of-call signals lead to
 * CloseFollowerApp, which runs its shutdown at most once and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Flow.Core.WinSDKHelpers;
using Flow.Core;
using System.Windows.Threading;
using FollowerSkin;
using FollowerSkin.Templates;
using Flow.Core.Localization;
using System.Windows.Media;
using System.Timers;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace AppFollower
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // Start global variables

        private const UInt32 EVENT_MIN = 0x00000001;                        // System level event range, begin
        /// <summary>
        /// Event ids passed to SetWinEventHook and matched in WinEventProc. The hook registers the
        /// whole range from EVENT_OBJECT_HIDE to EVENT_OBJECT_LOCATIONCHANGE, so EVENT_OBJECT_FOCUS
        /// arrives too, and any other id in that range falls through to the default case.
        /// </summary>
        private const UInt32 EVENT_OBJECT_HIDE = 0x8003;                    // wParam value for closing a window
        private const UInt32 EVENT_OBJECT_FOCUS = 0x8005;                   // wParam value for when a window gets focused
        private const UInt32 EVENT_OBJECT_LOCATIONCHANGE = 0x800B;          // wParam value for when a window is moved, anchored/detached, resized, or minimized/maximized
        private const UInt32 EVENT_MAX = 0x7fffffff;                        // System level event range, end

        // flags
        private const UInt32 WINEVENT_OUTOFCONTEXT = 0;                     // Events are ASYNC, this saves problems when debugging

        // setting our callback delegate to the callback function we setup
        NativeMethods.WinEventDelegate procDelegate;

        /// <summary>
        /// Set in the constructor only after CheckMutex finds no other follower for the same app,
        /// so a repeat launch leaves it null.
        /// </summary>
        private static MainWindow _instance = null;

        public static MainWindow Instance
        {
            get { return MainWindow._instance; }
            set { MainWindow._instance = value; }
        }

        /// <summary>
        /// Shared settings that the command-line switches fill in (/AppName:, /Slice, /VoIP,
        /// /Branding:IXVEVO). The rest of the class reads the followed process, its window handle
        /// and the app type from here.
        /// </summary>
        public static AppSettings Settings = new AppSettings();

        /// <summary>
        /// Current mode values kept as plain ints with the 0x40000000 bit removed, e.g. a stored
        /// 0x40000002 is held as 2. They are -1 until the constructor reads them. ModeStatus and
        /// SspStatus stay -1 for player and game apps, which skip that read.
        /// </summary>
        public static int outputMode = -1;
        public static int sspMode = -1;
        public static int ibnrMode = -1;

        private SkinClass AppSkin;

        /// <summary>
        /// Used as the toolbar's Top whenever the followed window is maximized. It is computed as
        /// borderThickness / 2 - Settings.AppHeight / 2 with integer division, so a border of 31
        /// and a height of 40 give 15 - 20 = -5. It is recomputed whenever expand or contract
        /// changes AppHeight.
        /// </summary>
        private int maximizedTop;                               // height of top Windows border when app is maximized
        private int borderThickness;                            // combined height of title bar and top and bottom borders
        private double screenWidth;                             // to handle multi monitor positioning of menus
        /// <summary>
        /// When true, the toolbar's horizontal centre is lined up with the followed window's
        /// centre; when false, it sits 10 pixels (40 when maximized) in from the window's left
        /// edge.
        /// </summary>
        private bool centerOverlay;                             // center the follower over the voip app
        private bool resizeSupported;                           // the follower can be expanded and contracted

        /// <summary>
        /// Set only when /ShowMsg is given and none of the IsTorritix, IsEvritra or IsEvritraMenu
        /// skins is active. It is cleared by the first panel click or when the message control
        /// reports it has closed.
        /// </summary>
        private bool showMsg;                                   // if a message is to be displayed on Follower launch
        /// <summary>
        /// Taken from /AutoMode: and handed once to modeControl.SetAutoMode. Later AutoMode changes
        /// arrive through UtilStatus and go straight to the control without updating this field.
        /// </summary>
        private bool autoMode;

        /// <summary>
        /// True while a feedback event is pending or shown. AutomationCompleted changes the event
        /// column only while this is set, and CloseFollowerApp queues a VoipNoiseClosed write when
        /// it is still set at exit.
        /// </summary>
        private bool feedbackEvent;                             // extra slice column for feedback event
        private bool feedbackPrompt;                            // ask the user for confirmation that the feedback is valid
        private bool feedbackFollow;                            // position the Follower next to the voice call app

        // declare Follower close wait times for the supported voice call apps
        private const int appClosedSpan = 250;
        private const int lyncClosedSpan = 300;
        private const int skypeClosedSpan = 400;
        private const int zoomClosedSpan = 250;

        // have to make these variables available to the threads, specifically to the OnTimedEvent call backs
        private System.Timers.Timer appClosedTimer;

        /// <summary>
        /// Guards CloseFollowerApp together with lockAcquired; see there for how a second close
        /// attempt is turned away.
        /// </summary>
        public Object exitLock;                                 // used in the CloseFollowerApp method
        private bool menuStyleGui;

        /// <summary>
        /// Counts misses of the end-call button in HasSkypeExited. A found button or a minimized
        /// window resets it, so the first miss is skipped and a second miss in a row leads to a
        /// close.
        /// </summary>
        private static int skypeRetry = 0;                      // needed to accurately determine when to end a Skype or compatible call
        /// <summary>
        /// Taken by the HasSkypeExited, HasLyncExited and HasZoomExited timer callbacks.
        /// System.Timers.Timer can raise overlapping Elapsed events on different pool threads, and
        /// this lock makes those checks run one at a time.
        /// </summary>
        public static object callbackLock = new object();
        private static int lyncRetry = 0;

        /// <summary>
        /// Named mutex created in CheckMutex. It is released in CloseFollowerApp only when this
        /// instance acquired it.
        /// </summary>
        private Mutex followerMutex;
        /// <summary>
        /// True when another follower already holds the mutex. Form1_Load then returns at once, and
        /// CloseFollowerApp does not try to release a mutex this instance never owned.
        /// </summary>
        private bool appLaunchPrev;

        /// <summary>
        /// Snapshot taken in ContextMenu_Opened of which registry value the opened menu controls
        /// (IbnrStatus, ModeStatus or SspStatus) and its value at that moment. ContextMenu_Closed
        /// uses it to restore the value when no item was picked.
        /// </summary>
        private string buttonType;
        private int buttonValue;

        /// <summary>
        /// Last placement read for the followed window. Several methods test wp.showCmd (3 is
        /// maximized, 2 is minimized) without refreshing it first, so they see whatever the most
        /// recent GetWindowPlacement call left there.
        /// </summary>
        private NativeMethods.WINDOWPLACEMENT wp;
        private int len;
        /// <summary>
        /// rect holds the followed window's top-left corner from the last time the toolbar was
        /// placed. SetFollowerPosition moves the toolbar only when the current corner differs.
        /// Callers force a move by nudging rect.Left by one or by setting both fields to -100.
        /// localrect is scratch space for the current read.
        /// </summary>
        private NativeMethods.Rect rect;
        private NativeMethods.Rect localrect;
        /// <summary>
        /// Filled by SHQueryUserNotificationState in WinEventProc to detect the shell's busy state.
        /// </summary>
        private NativeMethods.QUERY_USER_NOTIFICATION_STATE pquns;

        #region Win7 Active Window to the edge positioning bugfix
        /// <summary>
        /// Cached DPI correction factor and OS check, both computed on first use.
        /// </summary>
        private double? _win7DpiFactor = null;
        private bool? _isWin7 = null;
        private double Win7DpiFactor
        {
            get
            {
                if (!this._win7DpiFactor.HasValue)
                {
                    // Needs the window to be attached to a presentation source, so the factor can
                    // be worked out only once the window is on screen. The result is cached after
                    // the first successful read.
                    PresentationSource source = PresentationSource.FromVisual(this);
                    if (source != null)
                    {
                        var scale = source.CompositionTarget.TransformToDevice.M11;
                        // TransformToDevice.M11 is the horizontal DPI scale. At 1.5 the factor is
                        // 0.33, so a window Top of 400 becomes 400 - (int)132.0 = 268 in
                        // FollowWindow. At 1.25 the factor is 0.2, and every other scale uses 0.
                        if (scale == 1.5) { this._win7DpiFactor = 0.33; }        // 150% resolution scale
                        else if (scale == 1.25) { this._win7DpiFactor = 0.2; }   // 125% resolution scale
                        else { this._win7DpiFactor = 0.0; }                      // 0% resolution scale, which is unaffected by this bug
                    }
                }
                return this._win7DpiFactor.Value;
            }
        }

        private bool IsWin7
        {
            get
            {
                // Windows 7 reports version 6.1. The answer is cached after the first read.
                if (!this._isWin7.HasValue)
                { this._isWin7 = Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1; }
                return this._isWin7.Value;
            }
        }

        /// <summary>
        /// Set when the user drags the toolbar in MoveWindow. While it is true, WinEventProc
        /// ignores every event, so the toolbar stays where it was dropped until
        /// Window_MouseDoubleClick re-attaches it. The setter writes only on a real change.
        /// </summary>
        private bool DetachedfromWin
        {
            get { return _detachedfromWin; }
            set
            {
                if (value != _detachedfromWin)
                {
                    this._detachedfromWin = value;
                }
            }
        }
        private bool _detachedfromWin;
        #endregion

        // MainWindow OutputMode property
        public GlobalDefinitions.OutputModeValues OutputMode
        {
            // Views the shared static int as the enum. Setting it changes only the in-memory
            // value, not the registry.
            get { return (GlobalDefinitions.OutputModeValues)MainWindow.outputMode; }
            set { MainWindow.outputMode = (int)value; }
        }

        /// <summary>
        /// Assigned to SkinClass.SetOutputMode in the constructor so skin controls can record a new
        /// output mode. It updates only the field.
        /// </summary>
        public void SetOutputMode(GlobalDefinitions.OutputModeValues newMode)
        {
            this.OutputMode = newMode;
        }

        // MainWindow SspMode property
        public GlobalDefinitions.SspValues SspMode
        {
            get { return (GlobalDefinitions.SspValues)MainWindow.sspMode; }
            set { MainWindow.sspMode = (int)value; }
        }

        /// <summary>
        /// Also handed to the skin through SkinClass.SetSspMode. With the menu-style GUI and
        /// SettingSspOneClick set to NO, only the field changes. Otherwise the value is written to
        /// SspStatus with the 0x40000000 bit added, and the button is updated, e.g. a mode of 2 is
        /// stored as 0x40000002.
        /// </summary>
        public void SetSspMode(GlobalDefinitions.SspValues newMode)
        {
            if (menuStyleGui && SkinSettingsAccess.GetResource("SettingSspOneClick") == "NO")
            {
                this.SspMode = newMode;
            }
            else
            {
                // de-register the registry change monitor
                regMonitorSsp.Stop();

                // set SspStatus in the registry
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                    GlobalDefinitions.AppSyncKey,
                    "SspStatus",
                    (int)newMode | 0x40000000);

                // update the follower for the new button mode
                this.SspMode = newMode;
                // The SSP monitor was stopped before the write so OnRegistryKeyChanged does not
                // receive this follower's own change. It is restarted at Background priority,
                // after the dispatcher finishes the current work.
                this.buttonSsp.Ssp = (int)newMode;

                // re-register the registry change monitor
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                          new Action(() => { regMonitorSsp.Start(); }));
            }
        }

        // MainWindow IbnrMode property
        public GlobalDefinitions.IbnrValues IbnrMode
        {
            get { return ((GlobalDefinitions.IbnrValues)MainWindow.ibnrMode); }
            set { MainWindow.ibnrMode = (int)value; }
        }

        /// <summary>
        /// click is true for user clicks; it sets bypassReset so ContextMenu_Closed does not put
        /// back the earlier value. With the menu-style GUI and SettingIbnrOneClick set to NO, only
        /// the field changes. Otherwise nothing is written while updateOk is false
        /// (OnRegistryKeyChanged is applying a change) or before the IBNR monitor exists.
        /// </summary>
        public void SetIbnrMode(GlobalDefinitions.IbnrValues newMode, bool click)
        {
            if (menuStyleGui && SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "NO")
            {
                this.IbnrMode = newMode;
            }
            else
            {
                if (updateOk && regMonitorIbnr != null)
                {
                    // de-register the registry change monitor
                    regMonitorIbnr.Stop();

                    // set IbnrStatus in the registry
                    var hexnum = (int)newMode;
                    // IbnrAllOff and IbnrAllOn are stored as 0x10 and 0x101; any other mode, such as
                    // the one-click OffThisCall, is stored as its own value.
                    switch (newMode)
                    {
                        case GlobalDefinitions.IbnrValues.IbnrAllOff:
                            hexnum = 0x10;
                            break;

                        case GlobalDefinitions.IbnrValues.IbnrAllOn:
                            hexnum = 0x101;
                            break;
                    }

                    RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                        GlobalDefinitions.AppSyncKey,
                        "IbnrStatus",
                        hexnum | 0x40000000);

                    // update the follower for the new button mode
                    this.IbnrMode = newMode;
                    buttonIbnr.Ibnr = hexnum;

                    // Records whether the change came from a click; ContextMenu_Closed checks
                    // bypassReset before it restores its snapshot.
                    if (click)
                    {
                        bypassReset = true;
                    }
                    else
                    {
                        bypassReset = false;
                    }
                    // re-register the registry change monitor
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                          new Action(() => { regMonitorIbnr.Start(); }));
                }
            }
        }

        /// <summary>
        /// Builds the mutex name as Global\{name} from Settings.OriginalAppName, e.g. an app name X
        /// gives Global\{X}, so one follower runs per followed app across all sessions. The access
        /// rule gives the world SID full control, so a follower in another user's session can open
        /// the same mutex.
        /// </summary>
        public bool CheckMutex()
        {
            string name = string.Format(@"Global\{{{0}}}", Settings.OriginalAppName);

            MutexAccessRule rule = new MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                                                       MutexRights.FullControl, System.Security.AccessControl.AccessControlType.Allow);
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(rule);

            bool createdNew;
            followerMutex = new Mutex(false, name, out createdNew, mSec);

            bool hasHandle = false;
            try
            {
                // Waits only 10 ms. If another follower owns the mutex, the wait times out, this
                // instance marks itself as a repeat launch and starts closing. An abandoned mutex
                // is handled the same way.
                hasHandle = followerMutex.WaitOne(10, false);
            }
            catch (AbandonedMutexException)
            {
                hasHandle = false;
            }
            finally
            {
                if (!hasHandle)
                {
                    appLaunchPrev = true;
                    CloseFollowerApp(false);
                }
            }

            // True means the caller should stop setting up, because the close has already been
            // started.
            return appLaunchPrev;
        }
        /// <summary>
        /// Order matters. Command-line parsing fills Settings before CheckMutex builds the mutex
        /// name, and the stored mode values are read before the monitors that report later changes
        /// are created. Any exception in the setup is logged and closes the follower.
        /// </summary>
        public MainWindow()
        {
            // hhook stays zero until FollowWindow installs the event hook, which lets
            // CloseFollowerApp skip the unhook. The border sum below is truncated to an int, e.g.
            // 4 + 4 + 23 gives 31.
            hhook = IntPtr.Zero;
            // get the border settings
            borderThickness = (int)(System.Windows.SystemParameters.WindowResizeBorderThickness.Top +
                                    System.Windows.SystemParameters.WindowResizeBorderThickness.Bottom +
                                    System.Windows.SystemParameters.WindowCaptionHeight);

            // The virtual screen spans all monitors. DisplayMenu compares the toolbar's right edge
            // with this width when placing menu tooltips.
            screenWidth = SystemParameters.VirtualScreenWidth;

            exitLock = new Object();

            buttonType = String.Empty;
            buttonValue = -1;

            try
            {
                // Skin settings must be loaded first, because almost every later step reads them
                // through GetResource or the Is... skin flags.
                SkinSettingsAccess.ReadSettings();

                // prevent tooltips from displaying when their parent controls are not enabled
                ToolTipService.ShowOnDisabledProperty.OverrideMetadata(typeof(Control), new FrameworkPropertyMetadata(true));

                // get the language name
                var strLanguage = System.Globalization.CultureInfo.CurrentUICulture.Name;
                // get the command line arguments
                string[] args = Environment.GetCommandLineArgs();

                FlowLog.Log("AppFollower.MainWindow", Severity.DIAG, String.Concat("Arguments: ", String.Join(" ", args)));
                // get the command line arguments
                foreach (var item in args)
                {
                    // Each switch is matched with StartsWith, and Substring skips the prefix:
                    // /AppName: is 9 characters, so /AppName:foo yields foo, while /Language: and
                    // /AutoMode: are 10. If a switch appears twice, the later one wins.
                    if (item.StartsWith("/AppName:"))
                    {
                        Settings.AppName = item.Substring(9);
                    }
                    else if (item.StartsWith("/Language:"))
                    {
                        strLanguage = item.Substring(10);
                    }
                    else if (item.StartsWith("/Slice"))
                    {
                        AppSettings.IsSlice = true;
                    }
                    else if (item.StartsWith("/VoIP"))
                    {
                        Settings.IsVoIP = true;
                    }
                    else if (item.StartsWith("/Branding:HP"))
                    {
                        Settings.Branding = AppSettings.BrandingStyle.HP;
                    }
                    else if (item.StartsWith("/ShowMsg"))
                    {
                        // The startup message is suppressed for the Torritix and Evritra skins
                        // even when /ShowMsg is given.
                        showMsg = (!SkinSettingsAccess.IsTorritix && !SkinSettingsAccess.IsEvritra && !SkinSettingsAccess.IsEvritraMenu);
                    }
                    else if (item.StartsWith("/AutoMode:"))
                    {
                        // Only the exact text YES turns auto mode on; any other value, including
                        // yes, leaves it off.
                        autoMode = (item.Substring(10) == "YES");
                    }
                    else if (item.StartsWith("/FeedbackPrompt"))
                    {
                        feedbackPrompt = true;
                    }
                    else if (item.StartsWith("/FeedbackFollow"))
                    {
                        feedbackFollow = true;
                    }
                }

                // When another follower already runs, CheckMutex has already queued the close, and
                // the constructor stops before InitializeComponent and the registry setup.
                if (CheckMutex())
                    return;

                _instance = this;

                RegistryUtils.IsAvailable();
                // An empty app name throws here, and the outer catch logs it and closes the
                // follower.
                if (Settings.AppName == string.Empty)
                {
                    throw new ArgumentNullException("Null Argument!");
                }

                // create the skin object
                AppSkin = new SkinClass(this, Settings.AppType);

                // YES makes each toolbar button open a context menu. Otherwise clicks open the
                // expandable control panels in the grid's second row.
                menuStyleGui = (SkinSettingsAccess.GetResource("SettingMenuStyle") == "YES");

                // Picks the localization index: 1 for either Evritra skin, 2 for Torritix, and 0
                // for all others.
                var localIndex = (SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsEvritraMenu) ? 1 : SkinSettingsAccess.IsTorritix ? 2 : 0;
                new SetLocalization().SetLocale(strLanguage, localIndex);
                // input language overrides system default
                if (strLanguage != System.Globalization.CultureInfo.CurrentUICulture.Name)
                {
                    // Only when /Language: named a culture different from the current UI culture
                    // are the defaults for new threads switched to it.
                    FlowLog.Log("AppFollower.MainWindow", Severity.DIAG, "Default language changed on command line: " + strLanguage);
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo(strLanguage);
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo(strLanguage);
                }

                try
                {
                    // A failure while building the XAML tree is logged and starts the close.
                    InitializeComponent();
                }
                catch (Exception ex)
                {
                    FlowLog.Log("AppFollower.MainWindow", Severity.ERR, "InitializeComponent: ", ex);
                    FlowLog.Log("AppFollower.MainWindow", Severity.ERR, ex.StackTrace);
                    CloseFollowerApp(false);
                }

                // The main row is fixed at the skin's maximum height, while Form1_Load starts the
                // window itself at the minimum height.
                this.rowMain.Height = new GridLength(Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppHeightMax")));

                // set some default values
                Settings.AppHeight = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMin"));
                // AppHeight starts at the minimum height, and maximizedTop is derived from it;
                // both change when the toolbar expands or contracts.
                this.maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                // Centring is never used when the followed app matches the description of
                // FollowerApp.skypeApp, whatever the skin setting says.
                this.centerOverlay = !(Settings.OriginalAppName == GlobalDefinitions.GetDescription(Flow.Core.AppSettings.FollowerApp.skypeApp)) &&
                                     SkinSettingsAccess.GetResource("SettingCenterOverlay") == "YES";
                this.resizeSupported = (SkinSettingsAccess.GetResource("SettingShowExpandButton") == "YES");

                // Hands the command-line auto mode to the mode panel before any registry events
                // can change it.
                modeControl.SetAutoMode(this.autoMode);
                if (SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsEvritraMenu || SkinSettingsAccess.IsHP2018)
                {
                    this.buttonOutput.Visibility = Visibility.Collapsed;
                }

                if (SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsEvritraMenu || SkinSettingsAccess.IsHP2018 || SkinSettingsAccess.IsTorritix)
                {
                    this.buttonIbnr.Visibility = Visibility.Collapsed;
                }

                // A zero column width hides that button's slot. The IBNR slot goes for players,
                // games and recordings, and the SSP slot for players and games. The EQ slot goes
                // for everything else, so only players and games show EQ.
                if (Settings.IsPlayer || Settings.IsGame || Settings.IsRecording)
                {
                    this.colIbnr.Width = new GridLength(0);
                    this.ibnrControl.Visibility = Visibility.Collapsed;
                }

                if (Settings.IsPlayer || Settings.IsGame)
                {
                    this.colSsp.Width = new GridLength(0);
                    this.sspControl.Visibility = Visibility.Collapsed;
                }

                if (!Settings.IsPlayer && !Settings.IsGame)
                {
                    this.colEq.Width = new GridLength(0);
                }

                // The IsHP2018 skin places the control panels in the top row, over the buttons,
                // instead of in the expandable second row.
                if (SkinSettingsAccess.IsHP2018)
                {
                    Grid.SetRow(this.gridControls, 0);
                }

                this.gridExpand.Visibility = (SkinSettingsAccess.GetResource("SettingShowExpandButton") == "YES") ? Visibility.Visible : Visibility.Hidden;
                // The expand grid's DataContext is set to true; the skin's templates can bind to
                // it.
                this.gridExpand.DataContext = true;

                // Values are read without writing them back, so the service sees no change. Player
                // and game apps skip the output and SSP values.
                if (!Settings.IsPlayer && !Settings.IsGame)
                {
                    // set the output mode without re-writing the registry entry
                    RegistryUtils.ReadInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                            GlobalDefinitions.AppSyncKey,
                                            "ModeStatus",
                                            ref outputMode);
                    // Strips the 0x40000000 bit that writers add, e.g. 0x40000002 becomes 2. The
                    // same mask is applied to SSP and IBNR below.
                    outputMode &= ~0x40000000;

                    // set the SSP mode without re-writing the registry entry
                    RegistryUtils.ReadInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                            GlobalDefinitions.AppSyncKey,
                                            "SspStatus",
                                            ref sspMode);
                    sspMode &= ~0x40000000;
                }

                // set the IBNR mode without re-writing the registry entry
                RegistryUtils.ReadInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                        GlobalDefinitions.AppSyncKey,
                                        "IbnrStatus",
                                        ref ibnrMode);
                ibnrMode &= ~0x40000000;

                // check for an early close signal
                var utilVal = 0;
                RegistryUtils.ReadInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", ref utilVal);
                // A close request may already be waiting in UtilStatus. CheckForClose acts only
                // when FollowerAppToClose names this app, and then the constructor returns before
                // the monitors are set up.
                if (CheckForClose(utilVal, false))
                {
                    return;
                }

                // reset Util message to allow other communication
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);

                // register the skin delegates
                FollowerSkin.SkinClass.SetOutputMode = SetOutputMode;
                // These statics let the skin's controls call back into this window.
                // AnimationCompleted receives the expand flag when a skin animation ends.
                FollowerSkin.SkinClass.SetSspMode = SetSspMode;
                FollowerSkin.SkinClass.SetIbnrMode = SetIbnrMode;
                FollowerSkin.SkinClass.AnimationCompleted = AutomationCompleted;

                // register the registry monitors
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
                      new Action(() =>
                      {
                          // Runs at Background priority after construction has finished; until
                          // then the regMonitor fields are null, which the menu handlers check
                          // before writing. Mode and Util values are always watched. SSP, IBNR and
                          // Mic values are watched only for apps that are neither players nor
                          // games.
                          regMonitorMode = new RegistryMonitor<int>(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", 0);
                          regMonitorMode.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                          regMonitorMode.Start();

                          if (!Settings.IsPlayer && !Settings.IsGame)
                          {
                              regMonitorSsp = new RegistryMonitor<int>(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", 0);
                              regMonitorSsp.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                              regMonitorSsp.Start();

                              regMonitorIbnr = new RegistryMonitor<int>(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "IbnrStatus", 0);
                              regMonitorIbnr.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                              regMonitorIbnr.Start();

                              regMonitorMic = new RegistryMonitor<int>(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "MicStatus", 0);
                              regMonitorMic.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                              regMonitorMic.Start();
                          }

                          regMonitorUtil = new RegistryMonitor<int>(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                          regMonitorUtil.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                          regMonitorUtil.Start();

                          // The IsHP2018 skin starts in the expanded state, with the message panel
                          // when one was requested.
                          if (SkinSettingsAccess.IsHP2018)
                          {
                              ExpandFollowerAndHandleMsg();
                          }
                      }));
            }
            catch (Exception ex)
            {
                // Any setup failure ends the follower instead of leaving a half-built toolbar on
                // screen.
                FlowLog.Log("AppFollower.MainWindow", Severity.ERR, ex);
                FlowLog.Log("AppFollower.MainWindow", Severity.ERR, ex.StackTrace);
                CloseFollowerApp(false);
            }
        }

        // Load event handler to position follower window
        private void Form1_Load(object sender, EventArgs e)
        {
            // A repeat launch returns at once, because its close is already queued.
            if (appLaunchPrev)
            {
                return;
            }
            if (!menuStyleGui)
            {
                // Only the panel GUI has a message control that needs a close callback.
                msgControl.CloseMsgWindow = new AudioMsgControl.CloseMsgWindowDelegate(CloseMessageWindow); // message display close event
            }

            len = Marshal.SizeOf(wp);
            wp.length = len;                                // GetWindowPlacement needs the size set

            // set follower starting position
            this.Height = Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppHeightMin"));
            this.Width = Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppWidthMin"));

            // Adds the tool-window extended style so the toolbar is left out of the Alt+Tab list.
            var windowHandle = new WindowInteropHelper(Application.Current.MainWindow).Handle;

            // make the follower a tool window so that it is removed from the alt+tab list.
            // alt+tab is useless to switch to this app because the voip call should have focus whenever possible.
            int exStyle = NativeMethods.GetWindowLong(windowHandle, -20);           // GWL_EXSTYLE
            exStyle |= 0x80;                                                        // WS_EX_TOOLWINDOW
            NativeMethods.SetWindowLong(windowHandle, -20, (IntPtr)exStyle);

            // A null AppProcess means the followed process was not found, and the follower closes.
            if (Settings.AppProcess != null)
            {
                // wait until the voip app promotes its window to MainWindow
                var loopMax = 40;
                // Polls every 500 ms until the app's window handle is known. The pre-decrement
                // allows at most 39 waits, about 19.5 seconds, and it stops early once the
                // process's main window handle is no longer a window.
                while (Settings.AppHandle == IntPtr.Zero && --loopMax != 0)
                {
                    Thread.Sleep(500);
                    if (!NativeMethods.IsWindow(Settings.AppProcess.MainWindowHandle))
                    {
                        break;
                    }
                }

                // Still no handle after the wait: there is nothing to follow, so the follower
                // closes.
                if (Settings.AppHandle == IntPtr.Zero)
                {
                    FlowLog.Log("Flow.FormMain.Form1_Load", Severity.ERR, "Process handle not found: " + Settings.AppName);
                    CloseFollowerApp(false);
                }
                else
                {
                    // loopMax is still 40 only when the handle was already known on the first
                    // test. Any wait means the window appeared late, so the follower first checks
                    // for a second running follower process.
                    if (loopMax != 40)
                    {
                        // there are two main windows for Skype on some machines, the second is a duplicate and renders this follower a duplicate
                        // the second instance of the follower MUST NOT stop the first follower at applications close, so close it early
                        if (System.Diagnostics.Process.GetProcessesByName("AppFollower").Length > 1)
                        {
                            FlowLog.Log("Flow.FormMain.Form1_Load", Severity.ERR, "Duplicate follower: " + Settings.AppName);
                            CloseFollowerApp(false);
                        }
                        else
                        {
                            // After a late start, positioning waits until the dispatcher is idle
                            // plus one more second. The Sleep blocks the UI thread for that
                            // second.
                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                            {
                                Thread.Sleep(1000);
                                FollowWindow();
                            }));
                        }
                    }
                    else
                    {
                        // The window was already present, so positioning happens at once.
                        FollowWindow();
                    }
                }
            }
            else
            {
                FlowLog.Log("Flow.FormMain.Form1_Load", Severity.ERR, "Process not found: " + Settings.AppName);
                CloseFollowerApp(false);
            }
        }

        /// <summary>
        /// Places and shows the toolbar, fades it in, picks the end-of-call check for the followed
        /// app, and installs the window event hook. Any exception is logged and closes the
        /// follower.
        /// </summary>
        private void FollowWindow()
        {
            try
            {
                this.Topmost = true;
                // get voip window - if maximized, position to top left
                NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);

                // On Windows 7 the read rectangle is scaled down by the DPI factor, e.g. at 125% a
                // Left of 500 becomes 500 - 100 = 400. Bottom is not used and is left as read.
                if (IsWin7)
                {
                    localrect.Top -= (int)(localrect.Top * Win7DpiFactor);
                    localrect.Left -= (int)(localrect.Left * Win7DpiFactor);
                    localrect.Right -= (int)(localrect.Right * Win7DpiFactor);
                }

                this.Topmost = true;
                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp); // is maximized?
                // Centred example: Left 100, Right 900 and a toolbar Width of 300 give 100 + 400 -
                // 150 = 350. Otherwise Left 100 gives 110, or 140 when maximized.
                this.Left = this.centerOverlay ?  localrect.Left + ((localrect.Right - localrect.Left) / 2) - (this.Width / 2) : 
                                                  localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                // When not maximized, the toolbar sits AppHeight above the window's top, e.g. Top
                // 200 and height 40 give 160. When maximized, it uses maximizedTop.
                this.Top = ((wp.showCmd == 3) ? this.maximizedTop : localrect.Top - Settings.AppHeight);
                // Remembers the corner so SetFollowerPosition can tell later whether the window
                // really moved.
                this.rect.Top = localrect.Top;
                this.rect.Left = localrect.Left;

                // The window becomes visible here and then fades from fully transparent to opaque
                // over 750 ms.
                Show();

                DoubleAnimation da = new DoubleAnimation();
                da.From = 0;
                da.To = 1;
                da.Duration = new Duration(TimeSpan.FromMilliseconds(750));

                this.BeginAnimation(Window.OpacityProperty, da);

                // Picks the end-of-call check. HasLyncExited runs every 300 ms. HasSkypeExited
                // runs every 400 ms, and only for an English or Chinese UI, because it looks for
                // button names. HasZoomExited and the general HasProcessExited run every 250 ms.
                // The timer is created here but not started.
                if (Settings.Follower == AppSettings.FollowerApp.lyncApp)
                {
                    appClosedTimer = new System.Timers.Timer(lyncClosedSpan);
                    appClosedTimer.Elapsed += new ElapsedEventHandler(HasLyncExited);
                    FlowLog.Log("Flow.FormMain.FollowWindow", Severity.DIAG, "Lync timer started");
                }
                else
                {
                    if (GlobalDefinitions.GetDescription(Settings.Follower).StartsWith("skype")
                        && (LocalizableStrings.IsEnglish || LocalizableStrings.IsChinese))
                    {
                        appClosedTimer = new System.Timers.Timer(skypeClosedSpan);
                        appClosedTimer.Elapsed += new ElapsedEventHandler(HasSkypeExited);
                        FlowLog.Log("Flow.FormMain.FollowWindow", Severity.DIAG, "Skype timer started");
                    }
                    else if (GlobalDefinitions.GetDescription(Settings.Follower).Equals("zoom"))
                    {
                        appClosedTimer = new System.Timers.Timer(zoomClosedSpan);
                        appClosedTimer.Elapsed += new ElapsedEventHandler(HasZoomExited);
                        FlowLog.Log("Flow.FormMain.FollowWindow", Severity.DIAG, "Zoom timer started");
                    }
                    else
                    {
                        appClosedTimer = new System.Timers.Timer(appClosedSpan);
                        appClosedTimer.Elapsed += new ElapsedEventHandler(HasProcessExited);
                    }
                }

                // The timer starts once the dispatcher reaches ContextIdle plus a one-second pause
                // on the UI thread, so the first exit check comes at least a second after the
                // toolbar is shown.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => {
                     Thread.Sleep(1000);
                     appClosedTimer.Start(); }));

                // we are now ready to setup the callback object to point to our callbackfunction
                // we need to setup before registering the hook function
                procDelegate = new NativeMethods.WinEventDelegate(WinEventProc);

                // The delegate is kept in procDelegate so it stays alive while native code can
                // still call it. The hook covers only the followed process's id and runs out of
                // context, and hhook is kept for UnhookWinEvent at close.
                hhook = NativeMethods.SetWinEventHook(EVENT_OBJECT_HIDE,                        // process closed or hidden
                                        EVENT_OBJECT_LOCATIONCHANGE,                            // position change
                                        IntPtr.Zero, procDelegate,
                                        (uint)Settings.AppProcess.Id, 0, WINEVENT_OUTOFCONTEXT);

                // Topmost was switched on only while the toolbar was placed. Clearing it lets
                // other windows cover the toolbar until a focus event raises it again.
                Topmost = false;
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.FollowWindow", Severity.ERR, ex);
                CloseFollowerApp(false);
            }
        }

        // setup a global hook variable because the finalize is called from another thread?
        IntPtr hhook;

        // callback function that will be called when the events specified in the SetWinEventHook function occur
        private void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild,
                                  uint dwEventThread, uint dwmsEventTime)
        {
            // ignore the event if the follower has been detached by the user
            if (this.DetachedfromWin)
            {
                return;
            }

            // With an out-of-context hook, Windows delivers these callbacks on the thread that
            // installed it, the UI thread here, so window properties are set directly. Other
            // methods also call this with zero arguments and EVENT_OBJECT_LOCATIONCHANGE to force
            // a reposition.
            switch (eventType)
            {
                // window has gained focus - put the follower on top of whatever must be on top
                case EVENT_OBJECT_FOCUS:
                    try
                    {
                        // Compares the foreground window's corner with the stored corner of the
                        // followed window. A match means the followed window is in front, so the
                        // toolbar is raised by toggling Topmost on, and Topmost stays on only when
                        // the window is maximized.
                        NativeMethods.GetWindowRect(NativeMethods.GetForegroundWindow(), ref localrect);

                        // if AppFollower is in focus, do it's thing - return to the requesting application
                        if ((localrect.Top == rect.Top && localrect.Left == rect.Left))
                        {
                            this.Topmost = true;
                            NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);                         // is maximized?
                            if (wp.showCmd != 3)
                            {
                                this.Topmost = false;
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        FlowLog.Log("Flow.FormMain.WinEventProc -> EVENT_OBJECT_FOCUS", Severity.ERR, ex);
                    }

                    break;

                case EVENT_OBJECT_HIDE:
                case EVENT_OBJECT_LOCATIONCHANGE:
                    try
                    {
                        // Refresh drops the Process object's cached data before the position
                        // checks.
                        Settings.AppProcess.Refresh();
                        NativeMethods.SHQueryUserNotificationState(ref pquns);
                        // QUNS_BUSY is the shell's state for a full-screen app or presentation
                        // mode. The close timer is paused, the toolbar is pinned at the top of the
                        // primary screen, and the timer is restarted 500 ms later from a helper
                        // thread through the dispatcher.
                        if (pquns == NativeMethods.QUERY_USER_NOTIFICATION_STATE.QUNS_BUSY)
                        {
                            appClosedTimer.Stop();
                            this.Topmost = true;
                            this.Left = centerOverlay ? SystemParameters.PrimaryScreenWidth / 2 - (this.Width / 2) :
                                                        (wp.showCmd == 3 ? 40 : 10);
                            this.Top = this.maximizedTop;
                            var reopenTimerThread = new Thread(() =>
                            {
                                Thread.Sleep(500);
                                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                                { appClosedTimer.Start(); }));
                            });
                            reopenTimerThread.Start();
                        }
                        else
                        {
                            // Otherwise the toolbar follows the window only if the window's corner
                            // actually moved.
                            SetFollowerPosition();
                        }
                    }
                    catch (Exception ex)
                    {
                        FlowLog.Log("Flow.FormMain.WinEventProc -> EVENT_OBJECT_LOCATIONCHANGE", Severity.ERR, ex);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads placement and rectangle, then repositions only when the top-left corner differs
        /// from rect, using the same placement rules as FollowWindow. When nothing moved and the
        /// window is not maximized, Topmost is cleared so other windows can cover the toolbar.
        /// </summary>
        private void SetFollowerPosition()
        {
            NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);         // is maximized?
            // get voip window

            NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);
            // the voip apps window has been moved - it is still open

            if (localrect.Top != rect.Top || localrect.Left != rect.Left)
            {
                // The Windows 7 DPI correction is applied only on a real move, before the new
                // position is computed.
                if (IsWin7)
                {
                    localrect.Top -= (int)(localrect.Top * Win7DpiFactor);
                    localrect.Left -= (int)(localrect.Left * Win7DpiFactor);
                    localrect.Right -= (int)(localrect.Right * Win7DpiFactor);
                }

                this.Topmost = true;
                this.Left = centerOverlay ? localrect.Left + ((localrect.Right - localrect.Left) / 2) - (this.Width / 2) :
                                            localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                this.Top = ((wp.showCmd == 3) ? this.maximizedTop : localrect.Top - Settings.AppHeight);
                rect.Top = localrect.Top;
                rect.Left = localrect.Left;
            }
            else
            {
                // No move: a maximized window keeps the toolbar on top, otherwise Topmost is
                // released.
                if (wp.showCmd != 3)
                {
                    this.Topmost = false;
                }
            }
        }

        // if the Follower has became detached from the Voip app, it can be re-attached by double-clicking it
        private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Re-attach puts the toolbar back with the same placement rules as FollowWindow, using
            // fresh placement and rectangle values.
            if (this.DetachedfromWin)
            {
                NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);         // is maximized?
                NativeMethods.GetWindowRect(Settings.AppHandle, ref localrect);
                this.Topmost = true;
                this.Left = centerOverlay ? localrect.Left + ((localrect.Right - localrect.Left) / 2) - (this.Width / 2) :
                                            localrect.Left + (wp.showCmd == 3 ? 40 : 10);
                this.Top = (wp.showCmd == 3 ? this.maximizedTop : localrect.Top - Settings.AppHeight);

                rect.Top = localrect.Top;
                rect.Left = localrect.Left;

                // Prevent race condition in event handler thread by creating thread to post the resume event
                var reattachTimerThread = new Thread(() =>
                {
                    // The detached flag stays set for 500 ms more, so events raised by this move
                    // are still ignored. The flag is then cleared from the helper thread.
                    Thread.Sleep(500);
                    this.DetachedfromWin = false;

                });
                reattachTimerThread.Start();
            }
        }

        // called when the mouse is depressed with the mouse captured by the open window
        public void MoveWindow(object sender, MouseButtonEventArgs e)
        {
            // On the IsHP2018 skin, pressing the toolbar while it is at its minimum width expands
            // it instead of starting a drag.
            if (SkinSettingsAccess.IsHP2018 && this.Width == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppWidthMin")))
            {
                ExpandFollowerAndHandleMsg();
                return;
            }

            if (!SkinSettingsAccess.IsHP2016)
            {
                // Marks the toolbar as detached and releases mouse capture. It then sends
                // WM_NCLBUTTONDOWN with HTCAPTION, so Windows starts a normal title-bar drag of
                // the borderless window. The IsHP2016 skin never detaches.
                this.DetachedfromWin = true;
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(new WindowInteropHelper(Application.Current.MainWindow).Handle, 0xA1, 2, 0);
            }
        }

        // general close check
        private void HasProcessExited(object source, ElapsedEventArgs e)
        {
            // Timer check for apps without a dedicated check: no running process with the app's
            // name means the call app ended. While it runs, the check instead looks for a close
            // request in UtilStatus. Exceptions are only logged, so the timer keeps polling.
            try
            {
                // General close check for other voip apps
                if (Process.GetProcessesByName(Settings.OriginalAppName).FirstOrDefault() == null)
                {
                    // close check
                    FlowLog.Log("Flow.FormMain.HasProcessExited", Severity.DIAG, "Process has exited: " + Settings.AppName);
                    CloseFollowerApp(false);
                }
                else
                {
                    // man in the middle close check
                    var utilVal = 0;
                    RegistryUtils.ReadInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", ref utilVal);
                    // Without updateAppName, so a close found here does not write
                    // VoipStreamClosed.
                    CheckForClose(utilVal, false);
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasProcessExited", Severity.ERR, ex);
            }
        }

        /// <summary>
        /// The call counts as active while an End Call button is found under the app window under
        /// its English name or either of two localized names. A minimized window also counts as
        /// active. Otherwise the first miss is skipped and a second miss in a row calls
        /// CloseFollowerApp(true).
        /// </summary>
        private void HasSkypeExited(object source, ElapsedEventArgs e)
        {
            Monitor.Enter(callbackLock);
            try
            {
                // Searches the whole UI Automation subtree three times, once per button name.
                // Automation errors are logged and treated as a missing button.
                var desktopControl = AutomationElement.FromHandle(Settings.AppHandle);
                var endCallButton = desktopControl.FindFirst(TreeScope.Subtree,
                    new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                     new PropertyCondition(AutomationElement.NameProperty, "End Call")));

                var zhEndCallButton = desktopControl.FindFirst(TreeScope.Subtree,
                    new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                     new PropertyCondition(AutomationElement.NameProperty, "结束通话")));

                var zhTwEndCallButton = desktopControl.FindFirst(TreeScope.Subtree,
                    new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                     new PropertyCondition(AutomationElement.NameProperty, "結束通話")));

                if (endCallButton != null || zhEndCallButton != null || zhTwEndCallButton != null)
                {
                    skypeRetry = 0;
                    Monitor.Exit(callbackLock);
                    return;
                }
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasSkypeExited", Severity.ERR, ex);
            }

            // showCmd 2 is minimized. wp comes from the last placement read made elsewhere, since
            // this check does not refresh it.
            if (wp.showCmd == 2)
            {
                skypeRetry = 0;
                Monitor.Exit(callbackLock);
                return;
            }

            // First miss example: skypeRetry goes from 0 to 1 and returns. The next consecutive
            // miss makes it 2 and closes; a found End Call button or a minimized window resets it.
            ++skypeRetry;
            if (skypeRetry == 1)
            {
                Monitor.Exit(callbackLock);
                return;
            }

            CloseFollowerApp(true);
        }

        /// <summary>
        /// A live window with any of the call-bar, hang-up or clickable-root elements counts as an
        /// active call and resets lyncRetry. A closed window, a failed search or no match counts as
        /// a miss, unless the window is minimized. The fourth consecutive miss, about 1.2 seconds
        /// at the 300 ms interval, stops the timer and closes.
        /// </summary>
        private void HasLyncExited(object source, ElapsedEventArgs e)
        {
            try
            {
                Monitor.Enter(callbackLock);

                // not all Lync apps keep the process alive if the window is closed
                if (NativeMethods.IsWindow(Settings.AppHandle))
                {
                    try
                    {
                        // First narrows the search to the scroll viewer pane. The conference
                        // elements are looked up only inside that pane.
                        var desktopControl = AutomationElement.FromHandle(Settings.AppHandle);
                        desktopControl = desktopControl.FindFirst(TreeScope.Descendants,
                            new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Pane),
                                             new PropertyCondition(AutomationElement.ClassNameProperty, "NetUIScrollViewer")));

                        if (desktopControl != null)
                        {
                            var conferenceControlBar = desktopControl.FindFirst(
                                TreeScope.Subtree,
                                new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Custom),
                                                 new PropertyCondition(AutomationElement.ClassNameProperty, "NetUINUILyncElement")));

                            var conferenceHangupButton = desktopControl.FindFirst(
                                TreeScope.Subtree,
                                new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button),
                                                 new PropertyCondition(AutomationElement.NameProperty, "Hang Up"),
                                                 new PropertyCondition(AutomationElement.ClassNameProperty, "NetUISimpleButton")));
                            if (conferenceControlBar != null || conferenceHangupButton != null)
                            {
                                Monitor.Exit(callbackLock);
                                lyncRetry = 0;
                                return;
                            }

                            // A second search from the window root looks for the clickable
                            // conversation root element; finding it also counts as an active call.
                            desktopControl = AutomationElement.FromHandle(Settings.AppHandle);
                            desktopControl = desktopControl.FindFirst(TreeScope.Descendants,
                                new AndCondition(new PropertyCondition(AutomationElement.AutomationIdProperty, "ConvWindowClickableRoot"),
                                                 new PropertyCondition(AutomationElement.ClassNameProperty, "NetUINUIClickableElement")));

                            if (desktopControl != null)
                            {
                                Monitor.Exit(callbackLock);
                                lyncRetry = 0;
                                return;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        FlowLog.Log("Flow.FormMain.HasLyncExited -> GetProcessesByName", Severity.ERR, ex);
                    }
                }
            }
            catch (ArgumentException ex) // get here when unlocking the workstation
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited -> ArgumentException", Severity.ERR, ex);
            }
            catch (ElementNotAvailableException ex)
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited -> ElementNotAvailableException", Severity.ERR, ex);
            }
            catch (Exception ex)
            {
                FlowLog.Log("Flow.FormMain.HasLyncExited", Severity.ERR, ex);
            }

            // Minimized windows reset the miss count instead of adding to it.
            if (wp.showCmd == 2)
            {
                Monitor.Exit(callbackLock);
                lyncRetry = 0;
            }
            else
            {
                // Example: misses 1 to 3 only release the lock, and the fourth makes lyncRetry 4,
                // which is above 3, and closes.
                ++lyncRetry;
                if (lyncRetry > 3)
                {
                    appClosedTimer.Stop();
                    CloseFollowerApp(true);
                }
                else
                {
                    Monitor.Exit(callbackLock);
                }
            }
        }

        /// <summary>
        /// The process can stay alive after the user closes the meeting window, so the check looks
        /// for any top-level window of the ZPContentViewWndClass class instead. When none exists,
        /// the timer stops and the follower closes with updateAppName set.
        /// </summary>
        private void HasZoomExited(object source, ElapsedEventArgs e)
        {
            try
            {
                Monitor.Enter(callbackLock);
                // Zoom leaves the process in memory the handle remains valid - check for the existing of the key Zoom window after the user closes the window.
                var ptr = NativeMethods.FindWindowEx(IntPtr.Zero, IntPtr.Zero, "ZPContentViewWndClass", null);

                if (ptr.Equals(IntPtr.Zero))
                {
                    appClosedTimer.Stop();
                    CloseFollowerApp(true);
                }
            }
            catch (ArgumentException ex) // get here when unlocking the workstation
            {
                FlowLog.Log("Flow.FormMain.HasZoomExited -> ArgumentException", Severity.ERR, ex);
            }
            finally
            {
                Monitor.Exit(callbackLock);
            }
        }

        /// <summary>
        /// Passed by reference to Monitor.Enter. Monitor.Enter throws ArgumentException when the
        /// lockTaken flag is already true, so once the first close has set it, every later call
        /// returns early and the shutdown runs at most once.
        /// </summary>
        private bool lockAcquired;

        // close routine adapted for DAD requirements
        private void CloseFollowerApp(bool updateAppName)
        {
            try
            {
                // Blocks until exitLock is free, so a second caller on another thread cannot run
                // the shutdown steps alongside the first.
                Monitor.Enter(exitLock, ref lockAcquired);
            }
            catch (ArgumentException)
            {
                return;
            }

            if (!lockAcquired)
            {
                return;
            }

            // Queued at ApplicationIdle, after the higher-priority work below: tells the service
            // the feedback bar is closed if a feedback event is still set.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                if (this.feedbackEvent)
                {
                    RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", (int)GlobalDefinitions.UtilValues.VoipNoiseClosed);
                }
            }));

            // Invoke at Send priority runs the shutdown on the UI thread and makes a timer-thread
            // caller wait until it has finished. Errors in these steps are swallowed, so the
            // window close below is still attempted.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    // appClosedTimer and hhook exist only if FollowWindow ran, so both are checked
                    // first.
                    if (appClosedTimer != null)
                    {
                        appClosedTimer.Stop();
                    }

                    // Removes the event hook so no more window events arrive after close.
                    if (hhook != IntPtr.Zero)
                    {
                        NativeMethods.UnhookWinEvent(hhook);
                    }

                    // notify DAD that Flow Follower application has shut down.
                    RegistryUtils.WriteString(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "FollowerAppToClose", Settings.OriginalAppName);

                    // update the Voip apps name for voip stream close in case the Voip apps closes before Follower
                    if ( updateAppName)
                    {
                        // updateAppName is true for closes decided by an end-of-call check or a
                        // close request from OnRegistryKeyChanged. It writes VoipStreamClosed to
                        // UtilStatus for this app.
                        RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", (int)GlobalDefinitions.UtilValues.VoipStreamClosed);
                        FlowLog.Log("Flow.FormMain.CloseFollowerApp", Severity.DIAG, "VoipStreamClose Updated, Process has exited: " + Settings.AppName);
                    }

                    // save log on exit
                    FlowLog.SaveOnExit();

                    // Only the instance that acquired the mutex releases it; a release failure is
                    // ignored.
                    if (!appLaunchPrev)
                    {
                        try
                        {
                            followerMutex.ReleaseMutex();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Close the application
                try
                {
                    // A short pause before closing the window. If Close throws, the process kills
                    // itself so no toolbar is left behind.
                    Thread.Sleep(200);

                    Close();
                }
                catch (Exception)
                {
                    Process.GetCurrentProcess().Kill();
                }
            }));
        }

        /// <summary>
        /// Writes one diagnostic line per known value of the named registry value. Values with no
        /// case, and names with no case, are not logged. SspValues.Asr is logged as Only My Voice,
        /// matching the OnlyMyVoice_Click menu item that writes Asr.
        /// </summary>
        private void LogSmartAudioEvent(string type, int mode)
        {
            switch (type)
            {
                case "ModeStatus":
                    switch ((GlobalDefinitions.OutputModeValues)mode)
                    {
                        case GlobalDefinitions.OutputModeValues.OutputBypass:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Output Mode: Bypass");
                            break;
                        case GlobalDefinitions.OutputModeValues.OutputMovie:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Output Mode: Movie");
                            break;
                        case GlobalDefinitions.OutputModeValues.OutputMusic:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Output Mode: Music");
                            break;
                        case GlobalDefinitions.OutputModeValues.OutputVoice:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Output Mode: Voice");
                            break;
                    }
                    break;

                case "SspStatus":
                    switch ((GlobalDefinitions.SspValues)mode)
                    {
                        case GlobalDefinitions.SspValues.Asr:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "SSP Mode: Only My Voice");
                            break;
                        case GlobalDefinitions.SspValues.MultiAngle:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "SSP Mode: Multi Angle");
                            break;
                        case GlobalDefinitions.SspValues.Conference:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "SSP Mode: Conference");
                            break;
                        case GlobalDefinitions.SspValues.Aec:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "SSP Mode: Voice Recognition");
                            break;
                        case GlobalDefinitions.SspValues.SspBypass:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "SSP Mode: Bypass");
                            break;
                    }
                    break;

                case "IbnrStatus":
                    switch ((GlobalDefinitions.IbnrValues)mode)
                    {
                        case GlobalDefinitions.IbnrValues.IbnrAllOff:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "IBNR Mode: Always OFF");
                            break;
                        case GlobalDefinitions.IbnrValues.IbnrAllOn:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "IBNR Mode: Always ON");
                            break;
                        case GlobalDefinitions.IbnrValues.OffThisCall:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "IBNR Mode: This Call OFF");
                            break;
                        case GlobalDefinitions.IbnrValues.OnThisCall:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "IBNR Mode: This Call ON");
                            break;
                    }
                    break;

                case "MicStatus":
                    switch ((GlobalDefinitions.MicValues)mode)
                    {
                        case GlobalDefinitions.MicValues.None:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Mic Mode: None");
                            break;
                        case GlobalDefinitions.MicValues.Internal:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Mic Mode: Internal");
                            break;
                        case GlobalDefinitions.MicValues.External:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Mic Mode: External");
                            break;
                    }
                    break;

                case "UtilStatus":
                    switch ((GlobalDefinitions.UtilValues)mode)
                    {
                        case GlobalDefinitions.UtilValues.CloseFollower:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Util Mode: Close follower");
                            break;
                        case GlobalDefinitions.UtilValues.AutoMode_Off:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Util Mode: Auto mode was toggled OFF");
                            break;
                        case GlobalDefinitions.UtilValues.AutoMode_On:
                            FlowLog.Log("Flow.FormMain.LogSmartAudioEvent", Severity.DIAG, "Util Mode: Auto mode was toggled ON");
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// bypassReset tells ContextMenu_Closed that a menu item was chosen, so the snapshot must
        /// not be restored. updateOk is false while OnRegistryKeyChanged applies a change, and
        /// writers check it so they do not write back a value that just arrived.
        /// </summary>
        private bool bypassReset = false;
        private static bool updateOk = true;

        /// <summary>
        /// Static so the change handlers and click handlers all reach the same monitors. Each is
        /// null until the constructor's Background callback creates it.
        /// </summary>
        private static RegistryMonitor<int> regMonitorMode = null;
        private static RegistryMonitor<int> regMonitorSsp = null;
        private static RegistryMonitor<int> regMonitorIbnr = null;
        private static RegistryMonitor<int> regMonitorMic = null;
        private static RegistryMonitor<int> regMonitorUtil = null;

        /// <summary>
        /// Receives change events from every monitor. The value is taken from the event args before
        /// the work moves to the UI thread with a synchronous Invoke at Send priority, and the
        /// sender's value name picks the branch.
        /// </summary>
        private void OnRegistryKeyChanged(Object sender, EventArgs e)
        {
            var newValue = ((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter;
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                try
                {
                    // Cleared for the whole update, so setters invoked while controls refresh do
                    // not write the registry. It is set again after the try, even when an
                    // exception was logged.
                    updateOk = false;

                    if (((RegistryMonitor<Int32>)sender)._registryValueName == "ModeStatus")
                    {
                        LogSmartAudioEvent("ModeStatus", newValue);

                        // Buttons get the value with the 0x40000000 bit added, the same form that
                        // writers store.
                        buttonOutput.Mode = (newValue | 0x40000000);
                        outputMode = newValue & ~0x40000000;
                        if (!menuStyleGui) modeControl.SetControlMode();
                    }
                    else if (((RegistryMonitor<Int32>)sender)._registryValueName == "SspStatus")
                    {
                        LogSmartAudioEvent("SspStatus", newValue);
                        
                        buttonSsp.Ssp = (newValue | 0x40000000);
                        // SspMode is taken back from the button after the update rather than from
                        // newValue.
                        SspMode = (GlobalDefinitions.SspValues)buttonSsp.Ssp;
                        if (!menuStyleGui) sspControl.SetControlSsp();
                    }
                    else if (((RegistryMonitor<Int32>)sender)._registryValueName == "IbnrStatus")
                    {
                        LogSmartAudioEvent("IbnrStatus", newValue);
                        buttonIbnr.Ibnr = (newValue | 0x40000000);
                        // ibnrMode keeps the raw new value, while the button gets it with the
                        // 0x40000000 bit added.
                        ibnrMode = newValue;
                        ibnrControl.SetControlIbnr();
                    }
                    else if (((RegistryMonitor<Int32>)sender)._registryValueName == "MicStatus")
                    {
                        LogSmartAudioEvent("MicStatus", newValue);
                        // None and External show the same external-mic state on the SSP button.
                        // The panel control still receives the exact value.
                        switch ((GlobalDefinitions.MicValues)newValue)
                        {
                            case GlobalDefinitions.MicValues.None:
                            case GlobalDefinitions.MicValues.External:
                                buttonSsp.MicPlugStatusChanged(GlobalDefinitions.MicValues.External);
                                break;
                            case GlobalDefinitions.MicValues.Internal:
                                buttonSsp.MicPlugStatusChanged(GlobalDefinitions.MicValues.Internal);
                                break;
                        }

                        if (!menuStyleGui) sspControl.MicPlugStatusChanged((GlobalDefinitions.MicValues)newValue);
                    }
                    else if (((RegistryMonitor<Int32>)sender)._registryValueName == "UtilStatus")
                    {
                        LogSmartAudioEvent("UtilStatus", newValue);
                        // AutoMode_On and AutoMode_Off only switch the mode panel's auto state.
                        if (newValue == (int)GlobalDefinitions.UtilValues.AutoMode_Off ||
                            newValue == (int)GlobalDefinitions.UtilValues.AutoMode_On)
                        {
                            modeControl.SetAutoMode((newValue == (int)GlobalDefinitions.UtilValues.AutoMode_On));
                        }
                        else if (newValue == (int)GlobalDefinitions.UtilValues.VoipNoiseClosed &&
                                 this.feedbackFollow)
                        {
                            // handle clean up on feedback close
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                            {
                                // Feedback close while following: the skin removes the feedback
                                // button state and the expand button returns. Calling Invoke from
                                // the UI thread at Send priority runs this at once.
                                AppSkin.VoIPNoiseEvent(false, buttonFeedback);
                                this.buttonExpand.Visibility = System.Windows.Visibility.Visible;
                            }));
                        }
                        else if (newValue == (int)GlobalDefinitions.UtilValues.VoipNoiseOpened)
                        {
                            // handle VoipNoiseEvent on a voip voice call
                            if (this.feedbackPrompt)
                            {
                                // Brings the toolbar forward so the prompt appears on top;
                                // switching Topmost off and then on again re-raises the window.
                                this.Activate();
                                this.Topmost = false;
                                this.Topmost = true;
                                this.Focus();

                                MessageBoxResult result = MessageBox.Show(LocalizableStrings.NamedStrings.Flow_FeedbackPrompt, "", MessageBoxButton.YesNo);
                                // The answers are read in opposite ways: on Evritra, No closes
                                // the feedback bar; on other skins, Yes does. The close is written
                                // at ApplicationIdle and clears feedbackEvent, while the other
                                // answer keeps the event pending.
                                if ((SmartAudioConfiguration.Instance.IsEvritra && result == MessageBoxResult.No) ||
                                    (!SmartAudioConfiguration.Instance.IsEvritra && result == MessageBoxResult.Yes))
                                {
                                    // close the voip noise bar if requested
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                                    {
                                        RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                                                 GlobalDefinitions.AppSyncKey,
                                                                 "UtilStatus",
                                                                 (int)GlobalDefinitions.UtilValues.VoipNoiseClosed);
                                    }));
                                    this.feedbackEvent = false;
                                }
                                else
                                {
                                    this.feedbackEvent = true;
                                }
                            }
                            else if (this.feedbackFollow)
                            {
                                // position the follower on top of the voip app and adjust follower for feedback prompt
                                ExpandFollower();
                                {
                                    // Following mode expands the toolbar, hides the expand button
                                    // and lets the skin show the feedback state; menu-style GUIs
                                    // also show the feedback button.
                                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
                                    {
                                        this.feedbackEvent = true;
                                        this.buttonExpand.Visibility = System.Windows.Visibility.Hidden;

                                        if (menuStyleGui)
                                        {
                                            this.buttonFeedback.Visibility = System.Windows.Visibility.Visible;
                                        }
                                        AppSkin.VoIPNoiseEvent(true, buttonFeedback);
                                        sspControl.UpdateForHowling();
                                    }));
                                    // get a repositioning event call
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                                    {
                                        // Shifting rect.Left by one makes SetFollowerPosition see
                                        // a move, so the enlarged toolbar is placed again against
                                        // the window.
                                        this.rect.Left += 1;
                                        WinEventProc(IntPtr.Zero, EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, 0, 0, 0, 0);
                                    }));
                                }
                            }
                            else
                            {
                                // Without prompt or follow the event is just marked pending.
                                // UtilStatus is then reset to 0 in every VoipNoiseOpened case.
                                feedbackEvent = true;
                            }

                            // always clear the feedback event
                            RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                        }

                        // Every UtilStatus change is also checked for a close request aimed at
                        // this app, with VoipStreamClosed written if it closes.
                        CheckForClose(newValue, true);
                    }
                }
                catch (MissingMethodException ex)
                {
                    FlowLog.Log("Flow.FormMain.OnRegistryKeyChanged", Severity.ERR, "MissingMethodException", ex);
                }
                catch (Exception ex)
                {
                    FlowLog.Log("Flow.FormMain.OnRegistryKeyChanged", Severity.ERR, ex);
                }

                updateOk = true;
            }));
        }

        // util close check from DAD
        private bool CheckForClose(int val, bool doVoipClose)
        {
            // Acts only on CloseFollower and only when FollowerAppToClose equals this app's
            // original name, so followers of other apps ignore the request. UtilStatus is reset to
            // 0 before closing so later messages can go through. Returns true when the close was
            // started.
            if (val == (int)GlobalDefinitions.UtilValues.CloseFollower)
            {
                var follower = string.Empty;
                RegistryUtils.ReadString(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "FollowerAppToClose", ref follower);
                if (follower == Settings.OriginalAppName)
                {
                    RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                    CloseFollowerApp(doVoipClose);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the shared context menu resource under the clicked button, first hiding items by
        /// button type and skin. Resources default to shared instances, and nothing here makes an
        /// item visible again, so hidden items and a collapsed menu stay that way for later
        /// openings.
        /// </summary>
        private void DisplayMenu(string menuName, Button button)
        {
            var cm = this.FindResource(menuName) as ContextMenu;
            cm.PlacementTarget = button;

            // One-click settings collapse the whole menu; the click has already changed the mode,
            // and the Opened and Closed handlers still run.
            if (SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES" && menuName == "IBNRMenu")
            {
                cm.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (SkinSettingsAccess.GetResource("SettingSspOneClick") == "YES" && menuName == "SSPMenu")
            {
                cm.Visibility = System.Windows.Visibility.Collapsed;
            }

            // For the SSP button, items 0 (ASR), 2 (Multi Angle) and 4 (Voice Recognition) are
            // hidden. Only My Voice, Conference and Bypass stay visible.
            if (((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.SspButton)
            {
                (cm.Items[0] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }

            if (((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.SspButton)
            {
                (cm.Items[2] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }

            if (((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.SspButton)
            {
                (cm.Items[4] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }

            // The IsHP skins also drop one more SSP item: Only My Voice (index 1) for slice mode,
            // Bypass (index 5) otherwise.
            if (SkinSettingsAccess.IsHP && ((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.SspButton)
            {
                (cm.Items[Flow.Core.AppSettings.IsSlice ? 1 : 5] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }

            if (((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.SspButton &&
                !SkinSettingsAccess.IsCallario && !SkinSettingsAccess.IsEvritra && !SkinSettingsAccess.IsHP2018)
            {
                (cm.Items[4] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }
            // The mode button's Game item (index 3) is shown only on Evritra.
            if (((FollowerSkin.Templates.OverlayButton)button).ButtonType == (int)FollowerSkin.Templates.OverlayButton.ShowButtonType.ModeButton &&
               !SkinSettingsAccess.IsEvritra)
            {
                (cm.Items[3] as MenuItem).Visibility = System.Windows.Visibility.Collapsed;
            }

            // set the menu tooltip position relative to the tooltip width if near the right edge of the monitor
            var rightEdgeTooltip = (this.Left + this.Width + 325 > screenWidth);
            // Tooltip placement for visible items. Example: Left 1500 plus Width 200 plus 325 is
            // 2025, more than a 1920 screen, so the tooltip anchor moves to the right-edge setting
            // with no extra offset.
            for (int i = 0; i < cm.Items.Count; ++i)
            {
                if ((cm.Items[i] as MenuItem).Visibility == System.Windows.Visibility.Visible)
                {
                    if (rightEdgeTooltip)
                    {
                        ToolTipService.SetPlacementRectangle((cm.Items[i] as MenuItem),
                                                             new Rect(0, 0, 120, 0));
                        ToolTipService.SetHorizontalOffset((cm.Items[i] as MenuItem), 0);
                    }
                    else
                    {
                        ToolTipService.SetPlacementRectangle((cm.Items[i] as MenuItem),
                                                             new Rect(40, 0, 0, 0));
                        ToolTipService.SetHorizontalOffset((cm.Items[i] as MenuItem), 55);
                    }
                }
            }

            // Opening the menu raises ContextMenu_Opened, which takes the snapshot that
            // ContextMenu_Closed may restore.
            cm.IsOpen = true;
        }

        /// <summary>
        /// Delegate target for the message control. It ends the startup message, sets the window to
        /// the maximum height and hides the panels; only the IsHP2018 skin keeps the SSP panel
        /// visible.
        /// </summary>
        private void CloseMessageWindow()
        {
            showMsg = false;
            this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
            this.msgControl.Visibility = Visibility.Hidden;
            this.modeControl.Visibility = Visibility.Hidden;
            this.ibnrControl.Visibility = Visibility.Hidden;
            this.sspControl.Visibility = (SkinSettingsAccess.IsHP2018 ? Visibility.Visible : Visibility.Hidden);
        }

        /// <summary>
        /// Panel GUI: toggles between the expanded height and the maximum height. When expanding,
        /// only the output button gets its current mode and the others get -1. When collapsing, all
        /// three get -1. Menu GUI: opens the mode menu.
        /// </summary>
        private void Mode_LeftClick(object sender, RoutedEventArgs e)
        {
            if (!menuStyleGui)
            {
                if (this.showMsg)
                {
                    this.showMsg = false;
                }
            }

            if (!menuStyleGui)
            {
                // Compares the window height with the skin's expanded height to decide whether
                // this click closes or opens the panel.
                if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                    this.buttonOutput.Mode = -1;
                    this.buttonIbnr.Ibnr = -1;
                    this.buttonSsp.Ssp = -1;
                }
                else
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                    this.buttonOutput.Mode = MainWindow.outputMode;
                    this.buttonIbnr.Ibnr = -1;
                    this.buttonSsp.Ssp = -1;
                }

                // The second row is sized to the expanded height, and only the mode panel is made
                // visible in it.
                this.rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                this.msgControl.Visibility = Visibility.Hidden;
                this.modeControl.Visibility = Visibility.Visible;
                this.ibnrControl.Visibility = Visibility.Hidden;
                this.sspControl.Visibility = Visibility.Hidden;
            }
            else
            {
                DisplayMenu("ModeMenu", (sender as Button));
            }
        }

        /// <summary>
        /// Same toggle as Mode_LeftClick for the IBNR panel, except that a click while the startup
        /// message shows only ends the message and keeps the current height.
        /// </summary>
        private void NR_LeftClick(object sender, RoutedEventArgs e)
        {
            if (!menuStyleGui)
            {
                if (this.showMsg)
                {
                    this.showMsg = false;
                }
                else
                {
                    if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                    {
                        this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                        this.buttonOutput.Mode = -1;
                        this.buttonIbnr.Ibnr = -1;
                        this.buttonSsp.Ssp = -1;
                    }
                    else
                    {
                        this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                        this.buttonOutput.Mode = -1;
                        this.buttonIbnr.Ibnr = MainWindow.ibnrMode;
                        this.buttonSsp.Ssp = -1;
                    }
                }

                this.rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                this.msgControl.Visibility = Visibility.Hidden;
                this.modeControl.Visibility = Visibility.Hidden;
                this.ibnrControl.Visibility = Visibility.Visible;
                this.sspControl.Visibility = Visibility.Hidden;
            }
            else
            {
                // One-click mode flips on bit 0 of the current value, e.g. 0x101 has bit 0 set and
                // switches to OffThisCall, while 0x10 switches to OnThisCall | IbnrAllOn, and
                // SetIbnrMode writes it. On the Callario, Evritra and Torritix skins
                // ContextMenu_Opened makes that flip instead.
                if (SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES" &&
                    !(SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix))
                {
                    if (((int)this.IbnrMode & 0x1) == 0x1)
                    {
                        this.SetIbnrMode(GlobalDefinitions.IbnrValues.OffThisCall, true);
                    }
                    else
                    {
                        this.SetIbnrMode(GlobalDefinitions.IbnrValues.OnThisCall | GlobalDefinitions.IbnrValues.IbnrAllOn, true);
                    }
                    DisplayMenu("IBNRMenu", (sender as Button));
                }
                else
                {
                    DisplayMenu("IBNRMenu", (sender as Button));
                }
            }
        }

        /// <summary>
        /// Same toggle as Mode_LeftClick for the SSP panel; in the menu GUI it opens the SSP menu,
        /// with an optional one-click switch first.
        /// </summary>
        private void SSP_LeftClick(object sender, RoutedEventArgs e)
        {
            if (!menuStyleGui)
            {
                if (this.showMsg)
                {
                    this.showMsg = false;
                }
            }

            if (!menuStyleGui)
            {
                if (this.Height == Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")))
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax"));
                    this.buttonOutput.Mode = -1;
                    this.buttonIbnr.Ibnr = -1;
                    this.buttonSsp.Ssp = -1;
                }
                else
                {
                    this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                    this.buttonOutput.Mode = -1;
                    this.buttonIbnr.Ibnr = -1;
                    this.buttonSsp.Ssp = MainWindow.sspMode;

                }

                this.rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")));
                this.msgControl.Visibility = Visibility.Hidden;
                this.modeControl.Visibility = Visibility.Hidden;
                this.ibnrControl.Visibility = Visibility.Hidden;
                this.sspControl.Visibility = Visibility.Visible;
            }
            else
            {
                if (SkinSettingsAccess.GetResource("SettingSspOneClick") == "YES")
                {
                    // Bit 0 decides the switch: a set bit selects Conference and a clear bit
                    // selects Asr. With SettingSspOneClick set to YES, SetSspMode writes the value
                    // to the registry.
                    if (((int)this.SspMode & 0x1) == 0x1)
                    {
                        this.SetSspMode(GlobalDefinitions.SspValues.Conference);
                    }
                    else
                    {
                        this.SetSspMode(GlobalDefinitions.SspValues.Asr);
                    }
                    DisplayMenu("SSPMenu", (sender as Button));
                }
                else
                {
                    DisplayMenu("SSPMenu", (sender as Button));
                }
            }
        }

        /// <summary>
        /// Dismisses feedback: hides the skin's tooltip, queues VoipNoiseClosed for the service,
        /// collapses the event column, clears feedbackEvent and restores the expand button. Nudging
        /// rect.Left then forces a reposition at the new width.
        /// </summary>
        private void Feedback_LeftClick(object sender, RoutedEventArgs e)
        {
            this.AppSkin.castToolTip.IsOpen = false;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", (int)GlobalDefinitions.UtilValues.VoipNoiseClosed);
            }));

            this.colEvent.Width = new GridLength(0);
            this.feedbackEvent = false;
            this.buttonExpand.Visibility = System.Windows.Visibility.Visible;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                this.rect.Left -= 1;
                WinEventProc(IntPtr.Zero, EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, 0, 0, 0, 0);
            }));
        }

        /// <summary>
        /// Evritra writes 0x20 to UtilStatus and starts an external desktop UI from a fixed
        /// install path when no process of that name runs. The IsHP2017, IsHP2018, Callario and
        /// Torritix skins write 0x40 instead. All others open the EQ menu.
        /// </summary>
        private void EQ_LeftClick(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsEvritra)
            {
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                        GlobalDefinitions.AppSyncKey,
                                        "UtilStatus", 0x20);

                if (Process.GetProcessesByName("DolbyDAX2DesktopUI").FirstOrDefault() == null)
                {
                    var ps = new ProcessStartInfo()
                    {
                        FileName = @"C:\Program Files\Dolby\Dolby DAX2\DAX2_APP\DolbyDAX2DesktopUI.exe",
                        WorkingDirectory = @"C:\Program Files\Dolby\Dolby DAX2\DAX2_APP\"
                    };
                    Process.Start(ps);
                }
            }
            else if (SkinSettingsAccess.IsHP2017 || SkinSettingsAccess.IsHP2018 || SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsTorritix)
            {
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine,
                                        GlobalDefinitions.AppSyncKey,
                                        "UtilStatus", 0x40);
            }
            else
            {
                DisplayMenu("EQMenu", (sender as Button));
            }
        }

        /// <summary>
        /// Any mouse release on the toolbar hands the foreground back to the followed app's window.
        /// </summary>
        private void MouseUp_Clicked(Object sender, MouseButtonEventArgs e)
        {
            if (Settings.AppProcess != null)
            {
                NativeMethods.SetForegroundWindow(Settings.AppHandle);    // no need to wrap for mouse up events
            }
        }

        /// <summary>
        /// Called by the skin when an expand or contract animation ends. While a feedback event is
        /// set, following mode sizes the event column from IntMainColumn5 or zero, and
        /// feedbackEvent follows the expand flag.
        /// </summary>
        private void AutomationCompleted(bool expand)
        {
            if (feedbackEvent)
            {
                // columns are used to move control groups around
                if (feedbackFollow)
                {
                    this.colEvent.Width = expand ? new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntMainColumn5"))) : new GridLength(0);
                }

                this.feedbackEvent = expand;
            }
            this.buttonExpand.Visibility = System.Windows.Visibility.Visible;

            // After contracting, rect.Left is nudged so the next WinEventProc pass repositions the
            // narrower toolbar.
            if (!expand)
            {
                this.rect.Left -= 1;
                WinEventProc(IntPtr.Zero, EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Contracts only when resizing is supported and the width is at the skin maximum or 210,
        /// the feedback width. A detached toolbar is first re-attached by calling the double-click
        /// handler, whose code does not use its arguments.
        /// </summary>
        private void btnContract_LeftClick(object sender, RoutedEventArgs e)
        {
            if (this.resizeSupported)
            {
                if ((this.Width == Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppWidthMax"))) ||
                    (this.Width == 210)) //feedback dims, expand button is in tray component - allow the follower to contract
                {
                    if (this.DetachedfromWin)
                    {
                        Window_MouseDoubleClick(null, null);
                    }
                    NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);         // is maximized?
                    // The skin returns the new toolbar height, and maximizedTop is recomputed from
                    // it; a maximized app gets the new Top at once.
                    Settings.AppHeight = this.AppSkin.ContractFollower(bdrMain, imgBranding, wp.showCmd == 3);

                    this.maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                    if (wp.showCmd == 3)
                    {
                        this.Top = this.maximizedTop;
                    }
                    if (!menuStyleGui)
                    {
                        this.buttonOutput.Mode = -1;
                        this.buttonIbnr.Ibnr = -1;
                        this.buttonSsp.Ssp = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Expands, then shows the startup message panel when one is pending and the skin allows
        /// it.
        /// </summary>
        private void ExpandFollowerAndHandleMsg()
        {
            ExpandFollower();

            if (showMsg && !SkinSettingsAccess.IsEvritra && !SkinSettingsAccess.IsEvritraMenu && !SkinSettingsAccess.IsTorritix)
            {
                // The second row gets the difference between the two heights, e.g. 200 expanded
                // minus 50 maximum leaves 150 for the message.
                this.rowExpand.Height = new GridLength(Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand")) - Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightMax")));
                this.Height = Convert.ToInt32(SkinSettingsAccess.GetResource("IntAppHeightExpand"));
                this.msgControl.Visibility = Visibility.Visible;
                this.modeControl.Visibility = Visibility.Hidden;
                this.ibnrControl.Visibility = Visibility.Hidden;
                this.sspControl.Visibility = (SkinSettingsAccess.IsHP2018 ? Visibility.Visible : Visibility.Hidden);
            }
        }

        /// <summary>
        /// Non-IsHP2018 skins expand when the mouse moves over the expand button; IsHP2018 expands
        /// on mouse release instead.
        /// </summary>
        private void btnExpand_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!SkinSettingsAccess.IsHP2018)
            {
                ExpandFollowerAndHandleMsg();
            }
        }

        private void btnExpand_PreviewMouseUp(object sender, MouseEventArgs e)
        {
            if (SkinSettingsAccess.IsHP2018)
            {
                ExpandFollowerAndHandleMsg();
            }
        }

        /// <summary>
        /// Expands only when resizing is supported and the toolbar is at its minimum width. The
        /// skin returns the new height, from which maximizedTop is recomputed.
        /// </summary>
        private void ExpandFollower()
        {
            if (this.resizeSupported)
            {
                if (this.Width == Convert.ToDouble(SkinSettingsAccess.GetResource("IntAppWidthMin")))
                {
                    if (!menuStyleGui)
                    {
                        this.buttonOutput.Mode = -1;
                        this.buttonIbnr.Ibnr = -1;
                        this.buttonSsp.Ssp = -1;
                    }
                    // The maximized flag passed to the skin comes from the wp placement already
                    // stored, since the fresh placement is read only afterwards.
                    Settings.AppHeight = this.AppSkin.ExpandFollower(bdrMain, imgBranding, wp.showCmd == 3, Settings.IsRecording);

                    this.maximizedTop = borderThickness / 2 - Settings.AppHeight / 2;
                    NativeMethods.GetWindowPlacement(Settings.AppHandle, ref wp);         // is maximized?
                    if (wp.showCmd == 3)
                    {
                        this.Top = this.maximizedTop;
                    }

                    // Setting rect to -100 makes the next SetFollowerPosition see a move and place
                    // the larger toolbar against the window.
                    this.rect.Top = -100;
                    this.rect.Left = -100;
                }
            }
        }

        private void IbnrOn_Click(object sender, RoutedEventArgs e)
        {
            IbnrMenuPick(GlobalDefinitions.IbnrValues.IbnrAllOn);
        }

        private void IbnrOff_Click(object sender, RoutedEventArgs e)
        {
            IbnrMenuPick(GlobalDefinitions.IbnrValues.IbnrAllOff);
        }

        /// <summary>
        /// IBNR menu pick, written like the other menu picks; the field follows as in SetIbnrMode.
        /// </summary>
        private void IbnrMenuPick(GlobalDefinitions.IbnrValues newMode)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorIbnr != null)
            {
                regMonitorIbnr.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "IbnrStatus", (int)newMode | 0x40000000);
                this.IbnrMode = newMode;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonIbnr.Ibnr = (int)newMode;
                }));
                regMonitorIbnr.Start();
            }
        }

        /// <summary>
        /// Menu pick for the output mode. bypassReset keeps ContextMenu_Closed from restoring the
        /// earlier value. The write happens only when no change is being applied and the mode
        /// monitor exists.
        /// </summary>
        private void Movie_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                // The monitor is stopped around this follower's own write so it does not come back
                // through OnRegistryKeyChanged; the button update is queued at Background
                // priority.
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", (int)GlobalDefinitions.OutputModeValues.OutputMovie | 0x40000000);
                this.OutputMode = GlobalDefinitions.OutputModeValues.OutputMovie;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonOutput.Mode = 3;
                }));
                regMonitorMode.Start();
            }
        }

        private void Music_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", (int)GlobalDefinitions.OutputModeValues.OutputMusic | 0x40000000);
                this.OutputMode = GlobalDefinitions.OutputModeValues.OutputMusic;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonOutput.Mode = 1;
                }));
                regMonitorMode.Start();
            }
        }

        private void Voice_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", (int)GlobalDefinitions.OutputModeValues.OutputVoice | 0x40000000);
                this.OutputMode = GlobalDefinitions.OutputModeValues.OutputVoice;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonOutput.Mode = 2;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// Writes 0x5 with the 0x40000000 bit directly, and the output button shows 5.
        /// </summary>
        private void Game_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorMode != null)
            {
                regMonitorMode.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", 0x5 | 0x40000000);
                this.OutputMode = (GlobalDefinitions.OutputModeValues)0x5;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonOutput.Mode = 5;
                }));
                regMonitorMode.Start();
            }
        }

        /// <summary>
        /// Each SSP pick follows the same pattern: stop the SSP monitor, write the value with the
        /// 0x40000000 bit, record it in SspMode, queue a fixed button value, restart the monitor.
        /// ASR writes 0x5 and shows 0x1.
        /// </summary>
        private void ASR_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", 0x5 | 0x40000000);
                this.SspMode = (GlobalDefinitions.SspValues)0x5;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x1;
                }));
                regMonitorSsp.Start();
            }
        }

        private void OnlyMyVoice_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", (int)GlobalDefinitions.SspValues.Asr | 0x40000000);
                this.SspMode = GlobalDefinitions.SspValues.Asr;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x1;
                }));
                regMonitorSsp.Start();
            }
        }

        private void MultiAngle_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", (int)GlobalDefinitions.SspValues.MultiAngle | 0x40000000);
                this.SspMode = GlobalDefinitions.SspValues.MultiAngle;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x2;
                }));
                regMonitorSsp.Start();
            }
        }

        /// <summary>
        /// Conference writes SspValues.Conference and the button shows 0x2, the same value
        /// MultiAngle_Click shows.
        /// </summary>
        private void Conference_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", (int)GlobalDefinitions.SspValues.Conference | 0x40000000);
                this.SspMode = GlobalDefinitions.SspValues.Conference;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x2;
                }));
                regMonitorSsp.Start();
            }
        }

        private void SspVoiceRecog_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", (int)GlobalDefinitions.SspValues.Aec | 0x40000000);
                this.SspMode = GlobalDefinitions.SspValues.Aec;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x1;
                }));
                regMonitorSsp.Start();
            }
        }

        private void SspBypass_Click(object sender, RoutedEventArgs e)
        {
            this.bypassReset = true;
            if (updateOk && regMonitorSsp != null)
            {
                regMonitorSsp.Stop();
                RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "SspStatus", (int)GlobalDefinitions.SspValues.SspBypass | 0x40000000);
                this.SspMode = GlobalDefinitions.SspValues.SspBypass;
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    this.buttonSsp.Ssp = 0x1;
                }));
                regMonitorSsp.Start();
            }
        }

        /// <summary>
        /// Used only for the Callario, Evritra and Torritix skins. For the IBNR menu with IBNR
        /// one-click it switches IBNR on bit 0 as NR_LeftClick does on other skins. Otherwise it
        /// clears bypassReset and records which value the opened menu controls, so
        /// ContextMenu_Closed can undo an open with no pick.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix)
            {
                if (SkinSettingsAccess.GetResource("SettingIbnrOneClick") == "YES" &&
                    ((FollowerSkin.Templates.OverlayButton)(sender as ContextMenu).PlacementTarget).ButtonType == (int)OverlayButton.ShowButtonType.IbnrButton)
                {
                    e.Handled = true;
                    if (((int)this.IbnrMode & 0x1) == 0x1)
                    {
                        this.SetIbnrMode(GlobalDefinitions.IbnrValues.OffThisCall, true);
                    }
                    else
                    {
                        this.SetIbnrMode(GlobalDefinitions.IbnrValues.OnThisCall | GlobalDefinitions.IbnrValues.IbnrAllOn, true);
                    }
                }
                else
                {
                    // A menu pick sets bypassReset again before the menu closes; closing without a
                    // pick leaves it false.
                    bypassReset = false;
                    switch (((FollowerSkin.Templates.OverlayButton)(sender as ContextMenu).PlacementTarget).ButtonType)
                    {
                        case (int)OverlayButton.ShowButtonType.IbnrButton:
                            buttonType = "IbnrStatus";
                            buttonValue = (int)IbnrMode;
                            break;
                        case (int)OverlayButton.ShowButtonType.ModeButton:
                            buttonType = "ModeStatus";
                            buttonValue = (int)OutputMode;
                            break;
                        case (int)OverlayButton.ShowButtonType.SspButton:
                            buttonType = "SspStatus";
                            buttonValue = (int)SspMode;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// When no item was picked, puts the snapshot back into the in-memory mode and rewrites the
        /// registry value with the 0x40000000 bit, e.g. a recorded 3 is written as 0x40000003.
        /// </summary>
        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (SkinSettingsAccess.IsCallario || SkinSettingsAccess.IsEvritra || SkinSettingsAccess.IsTorritix)
            {
                if (!this.bypassReset)
                {
                    switch (this.buttonType)
                    {
                        case "IbnrStatus":
                            this.IbnrMode = (GlobalDefinitions.IbnrValues)this.buttonValue;
                            break;
                        case "ModeStatus":
                            this.OutputMode = (GlobalDefinitions.OutputModeValues)this.buttonValue;
                            break;
                        case "SspStatus":
                            this.SspMode = (GlobalDefinitions.SspValues)this.buttonValue;
                            break;
                    }

                    RegistryUtils.WriteInt32(Microsoft.Win32.RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, this.buttonType, this.buttonValue | 0x40000000);
                }
            }
        }
    }
}
