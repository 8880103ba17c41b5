using System;
using System.Windows;
using System.Windows.Controls;
using Flow.Core;
using Microsoft.Win32;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// The output mode panel. A pick is written to ModeStatus, which the window's monitor then
    /// shows on the mode button, and handed to SkinClass.SetOutputMode.
    /// </summary>
    public partial class AudioModeControl : UserControl
    {
        public AudioModeControl()
        {
            InitializeComponent();
            SetControlMode();
        }

        public void SetAutoMode(bool autoMode)
        {
            textAutoMode.Text = autoMode ? "Auto mode: on" : "Auto mode: off";
        }

        public void SetControlMode()
        {
            SkinClass.ShowValue(panelModes, SkinClass.ReadStatus("ModeStatus"));
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            var mode = (GlobalDefinitions.OutputModeValues)Convert.ToInt32(((FrameworkElement)sender).Tag);
            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", (int)mode | 0x40000000);
            SkinClass.SetOutputMode?.Invoke(mode);
        }
    }
}
