using System;
using System.Windows;
using System.Windows.Controls;
using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// The SSP panel: a pick goes to SkinClass.SetSspMode; it also shows which microphone is in
    /// use and a howling notice.
    /// </summary>
    public partial class AudioSspControl : UserControl
    {
        public AudioSspControl()
        {
            InitializeComponent();
            SetControlSsp();
        }

        public void SetControlSsp()
        {
            SkinClass.ShowValue(panelSsp, SkinClass.ReadStatus("SspStatus"));
        }

        public void MicPlugStatusChanged(GlobalDefinitions.MicValues mic)
        {
            textMic.Text = "Microphone: " + mic;
        }

        public void UpdateForHowling()
        {
            textHowling.Visibility = Visibility.Visible;
            SetControlSsp();
        }

        private void Ssp_Click(object sender, RoutedEventArgs e)
        {
            SkinClass.SetSspMode?.Invoke((GlobalDefinitions.SspValues)Convert.ToInt32(((FrameworkElement)sender).Tag));
        }
    }
}
