using System.Windows.Controls;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// The button at the toolbar's end that expands and contracts it.
    /// </summary>
    public class ExpandButton : Button
    {
        public ExpandButton()
        {
            Content = "\u00BB";
        }
    }
}
