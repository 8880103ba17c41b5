using System;
using System.Windows;
using System.Windows.Controls;
using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// The IBNR panel: on (IbnrAllOn) or off (IbnrAllOff); a pick goes to SkinClass.SetIbnrMode.
    /// </summary>
    public partial class AudioIbnrControl : UserControl
    {
        public AudioIbnrControl()
        {
            InitializeComponent();
            SetControlIbnr();
        }

        // Bit 0 of IbnrStatus means on.
        public void SetControlIbnr()
        {
            var ibnr = SkinClass.ReadStatus("IbnrStatus");
            SkinClass.ShowValue(panelIbnr, ibnr < 0 ? -1 : (int)((ibnr & 0x1) == 0x1 ? GlobalDefinitions.IbnrValues.IbnrAllOn : GlobalDefinitions.IbnrValues.IbnrAllOff));
        }

        private void Ibnr_Click(object sender, RoutedEventArgs e)
        {
            SkinClass.SetIbnrMode?.Invoke((GlobalDefinitions.IbnrValues)Convert.ToInt32(((FrameworkElement)sender).Tag), true);
        }
    }
}
