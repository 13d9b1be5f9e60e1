/*
 * Loads PX4 parameter descriptions from a JSON file into a dictionary keyed by name, and Find and
 * InGroup answer from it. All serves as the entry point: on every call it asks FilePath which file
 * applies and reparses only when that path differs from the one last loaded. The dictionary and
 * its path are static and change only under one lock.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace torsaFen.IxvaRex
{
    /// <summary>
    /// The descriptions of PX4 parameters, read from parameters_168163075.json.
    /// </summary>
    public static class ParameterDescriptions
    {
        public const string FileName = "parameters_168163075.json";

        /// <summary>
        /// One entry of the JSON's parameters array: missing texts become empty strings, Min and
        /// Max stay null, RebootRequired stays false and Values stays empty.
        /// </summary>
        public class Description
        {
            public string Name;
            public string Group;
            public string ShortText;
            public string LongText;
            public string Type;
            public string Units;
            public double? Min;
            public double? Max;
            public bool RebootRequired;
            public List<KeyValuePair<double, string>> Values = new List<KeyValuePair<double, string>>();
        }

        private static readonly object sync = new object();
        private static Dictionary<string, Description> byName;
        private static string loadedPath;

        public static Description Find(string name)
        {
            Description result;
            // Gives null for an unknown name; lookups are case-sensitive because the dictionary
            // compares names ordinally.
            return All().TryGetValue(name, out result) ? result : null;
        }

        public static List<Description> InGroup(string group)
        {
            // Group matching is exact; the result is a new list sorted by ordinal name, and it is
            // empty when no entry has that group.
            return All().Values.Where(d => d.Group == group).OrderBy(d => d.Name, StringComparer.Ordinal).ToList();
        }

        public static Dictionary<string, Description> All()
        {
            lock (sync)
            {
                string path = FilePath();
                // A change of path, such as the vehicle's file turning Ready after the bundled one
                // was loaded, forces a reload; otherwise every caller gets the same dictionary
                // instance.
                if (byName == null || path != loadedPath)
                {
                    byName = load(path);
                    loadedPath = path;
                }
                return byName;
            }
        }

        /// <summary>
        /// The descriptions file from the vehicle's firmware if it is ready and present,
        /// otherwise the descriptions bundled with torsaFen.
        /// </summary>
        public static string FilePath()
        {
            VehicleMetadataFile fromVehicle = VehicleMetadata.ParameterDescriptionsFile;
            // A Ready status is not enough on its own: if the local file is gone, the bundled file
            // is used.
            if (fromVehicle.Status == VehicleMetadataFile.State.Ready && File.Exists(fromVehicle.LocalPath))
                return fromVehicle.LocalPath;
            return BundledFilePath();
        }

        /// <summary>
        /// Where the units, ranges and meanings of values shown in torsaFen come from.
        /// </summary>
        public static string SourceText
        {
            get
            {
                VehicleMetadataFile fromVehicle = VehicleMetadata.ParameterDescriptionsFile;
                return fromVehicle.Status == VehicleMetadataFile.State.Ready ?
                    "of the UAV's firmware (" + fromVehicle.FileName + ")" :
                    "bundled with torsaFen (" + FileName + "), not read from the UAV's firmware";
            }
        }

        /// <summary>
        /// The descriptions bundled with torsaFen and used until firmware provides its own.
        /// </summary>
        public static string BundledFilePath()
        {
            string[] candidates = new string[]
            {
                Path.Combine(Utilities.Settings.GetUserPluginsDirectory(), "Metadata", FileName),
                Path.Combine(Environment.CurrentDirectory, "Metadata", FileName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metadata", FileName)
            };
            // Candidates are tried in order: user plugins, current directory, then application
            // base. When none exists, the exception names the first one and propagates out of
            // FilePath and All.
            foreach (string path in candidates)
                if (File.Exists(path))
                    return path;
            throw new FileNotFoundException("PX4 parameter descriptions " + FileName + " not found", candidates[0]);
        }

        private static Dictionary<string, Description> load(string path)
        {
            var result = new Dictionary<string, Description>(StringComparer.Ordinal);
            // Read and parse errors are not caught here, so they reach the caller of All, and
            // byName and loadedPath keep their previous values.
            JArray parameters = (JArray)JObject.Parse(File.ReadAllText(path))["parameters"];
            foreach (JToken node in parameters)
            {
                var d = new Description();
                d.Name = (string)node["name"];
                d.Group = (string)node["group"];
                d.ShortText = (string)node["shortDesc"] ?? "";
                d.LongText = (string)node["longDesc"] ?? "";
                d.Type = (string)node["type"];
                d.Units = (string)node["units"] ?? "";
                d.Min = (double?)node["min"];
                d.Max = (double?)node["max"];
                d.RebootRequired = (bool?)node["rebootRequired"] ?? false;
                JArray values = node["values"] as JArray;
                if (values != null)
                    foreach (JToken v in values)
                        d.Values.Add(new KeyValuePair<double, string>((double)v["value"], (string)v["description"]));
                // Entries without a name are dropped; for a repeated name the later entry replaces
                // the earlier one.
                if (!string.IsNullOrEmpty(d.Name))
                    result[d.Name] = d;
            }
            return result;
        }
    }
}
