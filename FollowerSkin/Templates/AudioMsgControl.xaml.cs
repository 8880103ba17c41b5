using System.Windows;
using System.Windows.Controls;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// The message shown when the follower starts; OK hands the close to CloseMsgWindow.
    /// </summary>
    public partial class AudioMsgControl : UserControl
    {
        public delegate void CloseMsgWindowDelegate();

        public CloseMsgWindowDelegate CloseMsgWindow;

        public AudioMsgControl()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CloseMsgWindow?.Invoke();
        }
    }
}
