using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace Flow.Core
{
    /// <summary>
    /// The followed app: the command-line switches fill in its name and flags, and the rest is
    /// derived from that name.
    /// </summary>
    public class AppSettings
    {
        public enum BrandingStyle { None, HP }

        public enum AppTypes { VoIP, Player, Game, Recording }

        /// <summary>
        /// Apps whose end of call is checked in their own way; [Description] holds the process name.
        /// </summary>
        public enum FollowerApp
        {
            [Description("")] otherApp,
            [Description("lync")] lyncApp,
            [Description("skype")] skypeApp,
            [Description("zoom")] zoomApp
        }

        // Media apps by process name; any other app is followed as a voice call app.
        private static readonly Dictionary<string, AppTypes> MediaApps = new Dictionary<string, AppTypes>(StringComparer.OrdinalIgnoreCase)
        {
            { "wmplayer", AppTypes.Player },
            { "vlc", AppTypes.Player },
            { "Music.UI", AppTypes.Player },
            { "Video.UI", AppTypes.Player },
            { "Solitaire", AppTypes.Game },
            { "SoundRec", AppTypes.Recording }
        };

        public static bool IsSlice;

        private Process appProcess;
        private IntPtr appHandle = IntPtr.Zero;

        public string AppName { get; set; } = string.Empty;
        public bool IsVoIP { get; set; }
        public BrandingStyle Branding { get; set; }
        public int AppHeight { get; set; }

        /// <summary>
        /// The process name: AppName without a trailing .exe.
        /// </summary>
        public string OriginalAppName
        {
            get { return AppName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? AppName.Substring(0, AppName.Length - 4) : AppName; }
        }

        public FollowerApp Follower
        {
            get
            {
                return Enum.GetValues(typeof(FollowerApp)).Cast<FollowerApp>()
                    .FirstOrDefault(app => string.Equals(GlobalDefinitions.GetDescription(app), OriginalAppName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// /VoIP makes any app a voice call app; otherwise the media app table decides.
        /// </summary>
        public AppTypes AppType
        {
            get
            {
                AppTypes type;
                return !IsVoIP && MediaApps.TryGetValue(OriginalAppName, out type) ? type : AppTypes.VoIP;
            }
        }

        public bool IsPlayer { get { return AppType == AppTypes.Player; } }
        public bool IsGame { get { return AppType == AppTypes.Game; } }
        public bool IsRecording { get { return AppType == AppTypes.Recording; } }

        /// <summary>
        /// The running process of the app, one with a main window first; null while none runs.
        /// Kept once found.
        /// </summary>
        public Process AppProcess
        {
            get
            {
                if (appProcess == null)
                {
                    appProcess = Process.GetProcessesByName(OriginalAppName)
                        .OrderByDescending(p => p.MainWindowHandle != IntPtr.Zero).FirstOrDefault();
                }
                return appProcess;
            }
        }

        /// <summary>
        /// The process's main window handle, read again on each call until it is non-zero.
        /// </summary>
        public IntPtr AppHandle
        {
            get
            {
                if (appHandle == IntPtr.Zero && AppProcess != null)
                {
                    appProcess.Refresh();
                    appHandle = appProcess.MainWindowHandle;
                }
                return appHandle;
            }
        }
    }
}
