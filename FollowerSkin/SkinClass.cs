using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Flow.Core;
using Flow.Core.Localization;
using Microsoft.Win32;

namespace FollowerSkin
{
    /// <summary>
    /// Sizes the follower window and carries the callbacks through which the skin's controls hand
    /// a pick or the end of a resize back to the window.
    /// </summary>
    public class SkinClass
    {
        private const int FeedbackWidth = 210;      // the main width plus the feedback column

        public static Action<GlobalDefinitions.OutputModeValues> SetOutputMode;
        public static Action<GlobalDefinitions.SspValues> SetSspMode;
        public static Action<GlobalDefinitions.IbnrValues, bool> SetIbnrMode;
        public static Action<bool> AnimationCompleted;

        public ToolTip castToolTip = new ToolTip();

        private readonly Window window;

        // Every app type gets the same skin.
        public SkinClass(Window window, AppSettings.AppTypes appType)
        {
            this.window = window;
        }

        /// <summary>
        /// Widens the window to IntAppWidthMax and returns its new height, IntAppHeightMax. The
        /// branding shows except for recording apps; a maximized app gets square corners.
        /// </summary>
        public int ExpandFollower(Border border, Image branding, bool maximized, bool recording)
        {
            branding.Visibility = recording ? Visibility.Collapsed : Visibility.Visible;
            border.CornerRadius = new CornerRadius(maximized ? 0 : 4);
            return Resize(Setting("IntAppWidthMax"), Setting("IntAppHeightMax"), true);
        }

        /// <summary>
        /// Narrows the window to IntAppWidthMin and returns its new height, IntAppHeightMin.
        /// </summary>
        public int ContractFollower(Border border, Image branding, bool maximized)
        {
            branding.Visibility = Visibility.Collapsed;
            border.CornerRadius = new CornerRadius(maximized ? 0 : 4);
            return Resize(Setting("IntAppWidthMin"), Setting("IntAppHeightMin"), false);
        }

        /// <summary>
        /// Opens the feedback notice on the feedback button and widens the window for its column,
        /// or closes it and narrows the window back.
        /// </summary>
        public void VoIPNoiseEvent(bool noise, object button)
        {
            castToolTip.PlacementTarget = button as UIElement;
            castToolTip.Placement = PlacementMode.Bottom;
            castToolTip.Content = LocalizableStrings.NamedStrings.Flow_FeedbackPrompt;
            castToolTip.IsOpen = noise;
            Resize(noise ? FeedbackWidth : Setting("IntAppWidthMax"), Setting("IntAppHeightMax"), noise);
        }

        // The width is animated over the new value, and AnimationCompleted follows the animation.
        private int Resize(int width, int height, bool expand)
        {
            var from = window.Width;
            window.Height = height;
            window.Width = width;
            var animation = new DoubleAnimation(from, width, TimeSpan.FromMilliseconds(250)) { FillBehavior = FillBehavior.Stop };
            animation.Completed += (sender, e) => AnimationCompleted?.Invoke(expand);
            window.BeginAnimation(FrameworkElement.WidthProperty, animation);
            return height;
        }

        private static int Setting(string name)
        {
            return Convert.ToInt32(SkinSettingsAccess.GetResource(name));
        }

        // The value that the service keeps in the registry, as PlainValue gives it.
        internal static int ReadStatus(string name)
        {
            var value = -1;
            RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, name, ref value);
            return PlainValue(value);
        }

        // A value without the 0x40000000 bit that the writers add; any negative value is -1, unset.
        internal static int PlainValue(int value)
        {
            return value < 0 ? -1 : value & ~0x40000000;
        }

        // Checks the radio button whose Tag is the value.
        internal static void ShowValue(Panel panel, int value)
        {
            foreach (var radio in panel.Children.OfType<RadioButton>())
            {
                radio.IsChecked = Convert.ToInt32(radio.Tag) == value;
            }
        }
    }
}
