using System.Windows;

namespace AppFollower
{
    /// <summary>
    /// The start: opens MainWindow, which reads the command line.
    /// </summary>
    public partial class App : Application
    {
    }
}
