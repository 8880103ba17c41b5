using System;
using System.Windows.Controls;
using Flow.Core;

namespace FollowerSkin.Templates
{
    /// <summary>
    /// A toolbar button. Its caption comes from ButtonType, set in the window's XAML as the
    /// number of a ShowButtonType, and it shows the current value: -1 shows the caption alone.
    /// Values are kept without the 0x40000000 bit that the registry writers add.
    /// </summary>
    public class OverlayButton : Button
    {
        public enum ShowButtonType { IbnrButton, ModeButton, SspButton, EqButton, FeedbackButton }

        private static readonly string[] Captions = { "IBNR", "Mode", "SSP", "EQ", "Feedback" };

        private int buttonType;
        private int value = -1;
        private GlobalDefinitions.MicValues mic = GlobalDefinitions.MicValues.Internal;

        public int ButtonType
        {
            get { return buttonType; }
            set { buttonType = value; Show(this.value); }
        }

        public int Mode { get { return value; } set { Show(value); } }
        public int Ibnr { get { return value; } set { Show(value); } }
        public int Ssp { get { return value; } set { Show(value); } }

        public void MicPlugStatusChanged(GlobalDefinitions.MicValues mic)
        {
            this.mic = mic;
            Show(value);
        }

        private void Show(int newValue)
        {
            value = SkinClass.PlainValue(newValue);
            var text = Captions[buttonType];
            if (value >= 0)
            {
                switch ((ShowButtonType)buttonType)
                {
                    case ShowButtonType.IbnrButton:
                        text += (value & 0x1) == 0x1 ? ": On" : ": Off";
                        break;
                    case ShowButtonType.ModeButton:
                        text += ": " + (value == 5 ? "Game" : ValueName(typeof(GlobalDefinitions.OutputModeValues)).Replace("Output", ""));
                        break;
                    case ShowButtonType.SspButton:
                        text += ": " + ValueName(typeof(GlobalDefinitions.SspValues));
                        break;
                }
            }
            if (buttonType == (int)ShowButtonType.SspButton && mic == GlobalDefinitions.MicValues.External)
            {
                text += " (ext. mic)";
            }
            Content = text;
        }

        private string ValueName(Type values)
        {
            return Enum.GetName(values, value) ?? value.ToString();
        }
    }
}
