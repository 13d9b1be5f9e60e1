using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using torsaFen.IxvaRex;

namespace torsaFen.GDSafety
{
    /// <summary>
    /// One setting of a safety profile: the PX4 parameter it is and the value the profile wants.
    /// </summary>
    public class SafetySetting
    {
        public string SectionTitle;
        public string Label;
        public string Parameter;
        public double Target;

        /// <summary>
        /// The value's meaning, or the value with its units, from the parameter descriptions; the plain number
        /// where there is no description.
        /// </summary>
        public string FormatValue(double value)
        {
            string number = ((float)value).ToString(CultureInfo.InvariantCulture);
            ParameterDescriptions.Description description = ParameterDescriptions.Find(Parameter);
            if (description == null)
                return number;
            foreach (KeyValuePair<double, string> meaning in description.Values)
                if (meaning.Key == value)
                    return meaning.Value;
            return description.Units == "" ? number : number + " " + description.Units;
        }
    }

    public class SafetyComparison
    {
        public SafetySetting Setting;
        public double? Target;
        public double? UavValue;
    }

    /// <summary>
    /// The safety profiles: JSON files in SafetyProfiles/ beside the exe, each a list of settings, named by its file.
    /// </summary>
    public static class SafetyProfile
    {
        private static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SafetyProfiles"); }
        }

        public static string[] Names()
        {
            return Directory.GetFiles(Folder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public static List<SafetySetting> Load(string name)
        {
            return JsonConvert.DeserializeObject<List<SafetySetting>>(File.ReadAllText(Path.Combine(Folder, name + ".json")));
        }

        /// <summary>
        /// The settings whose target differs from the UAV's value as the UAV holds it, a float; a setting
        /// whose parameter the UAV lacks differs too.
        /// </summary>
        public static List<SafetyComparison> Differences(List<SafetySetting> settings, MAVLinkParamList uav)
        {
            var result = new List<SafetyComparison>();
            foreach (SafetySetting setting in settings)
            {
                MAVLinkParam value = uav[setting.Parameter];
                if (value == null || (float)value.Value != (float)setting.Target)
                    result.Add(new SafetyComparison { Setting = setting, Target = setting.Target, UavValue = value?.Value });
            }
            return result;
        }
    }
}
