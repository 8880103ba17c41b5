using System;
using System.Collections.Generic;
using System.IO;

namespace Flow.Core
{
    /// <summary>
    /// The skin settings from SkinSettings.ini beside the program: name=value lines, # starts a
    /// comment. The Skin value gives the Is... flags.
    /// </summary>
    public static class SkinSettingsAccess
    {
        private static readonly Dictionary<string, string> resources = new Dictionary<string, string>();

        public static void ReadSettings()
        {
            resources.Clear();
            foreach (var line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SkinSettings.ini")))
            {
                var separator = line.IndexOf('=');
                if (!line.TrimStart().StartsWith("#") && separator > 0)
                {
                    resources[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The setting's value, or null when it is not set.
        /// </summary>
        public static string GetResource(string name)
        {
            string value;
            return resources.TryGetValue(name, out value) ? value : null;
        }

        private static string Skin { get { return GetResource("Skin") ?? string.Empty; } }

        public static bool IsHP { get { return Skin.StartsWith("HP"); } }
        public static bool IsHP2016 { get { return Skin == "HP2016"; } }
        public static bool IsHP2017 { get { return Skin == "HP2017"; } }
        public static bool IsHP2018 { get { return Skin == "HP2018"; } }
        public static bool IsEvritra { get { return Skin == "Evritra"; } }
        public static bool IsEvritraMenu { get { return Skin == "EvritraMenu"; } }
        public static bool IsTorritix { get { return Skin == "Torritix"; } }
        public static bool IsCallario { get { return Skin == "Callario"; } }
    }
}
