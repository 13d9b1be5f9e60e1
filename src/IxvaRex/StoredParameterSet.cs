/*
 * Keeps one JSON file per autopilot id, holding the parameter values last read from that autopilot
 * with the hash of the list and the parameter count. FromList builds a set from a received
 * MAVLinkParamList, Save writes it, Load reads it back, and CopyInto writes the stored values into
 * a list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MavLinkNet;
using Newtonsoft.Json;

namespace torsaFen.IxvaRex
{
    /// <summary>
    /// A full set of parameters of one autopilot, as it was read from it, with the hash of the list it came with.
    /// _HASH_CHECK itself and values beyond the parameter count are left out.
    /// </summary>
    public class StoredParameterSet
    {
        public class StoredParameter
        {
            public string Name { get; set; }
            public ushort Index { get; set; }
            public MavParamType Type { get; set; }
            public double Value { get; set; }
        }

        public string AutopilotId { get; set; }
        public uint Hash { get; set; }
        public int ParamCount { get; set; }
        public DateTime StoredAt { get; set; }
        public List<StoredParameter> Parameters { get; set; } = new List<StoredParameter>();

        private static string Folder
        {
            get { return Path.Combine(Utilities.Settings.GetUserDataDirectory(), "VehicleData", "ParameterSets"); }
        }

        private static string FileOf(string autopilotId)
        {
            // Each autopilot id maps to one file, so saving a new set for the same id replaces the
            // old one.
            return Path.Combine(Folder, autopilotId + ".json");
        }

        public static StoredParameterSet Load(string autopilotId)
        {
            string path = FileOf(autopilotId);
            // A missing file and a file that fails to deserialize both give null; only the second
            // is logged.
            if (!File.Exists(path))
                return null;
            try
            {
                return JsonConvert.DeserializeObject<StoredParameterSet>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                MainView.log.Warning("Stored parameter set " + path + " cannot be read: " + ex.Message);
                return null;
            }
        }

        public static StoredParameterSet FromList(string autopilotId, uint hash, int paramCount, MAVLinkParamList list)
        {
            var set = new StoredParameterSet
            {
                AutopilotId = autopilotId,
                Hash = hash,
                ParamCount = paramCount,
                StoredAt = DateTime.Now
            };
            foreach (MAVLinkParam p in list.ToArray())
            {
                // With paramCount 300, indices 0 to 299 are kept and index 300 or above is
                // skipped, as is _HASH_CHECK whatever its index.
                if (p.Name == "_HASH_CHECK" || p.ParamIndex >= paramCount)
                    continue;
                set.Parameters.Add(new StoredParameter { Name = p.Name, Index = p.ParamIndex, Type = p.Type, Value = p.Value });
            }
            // Sorting by index makes the saved order independent of the order the list returns.
            set.Parameters = set.Parameters.OrderBy(p => p.Index).ToList();
            return set;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            string path = FileOf(AutopilotId);
            // Writing to a .new file first leaves the previous file in place if the write fails;
            // the old file is deleted before the move because File.Move with two arguments does
            // not overwrite an existing target.
            string tmp = path + ".new";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            if (File.Exists(path))
                File.Delete(path);
            File.Move(tmp, path);
        }

        public void CopyInto(MAVLinkParamList list)
        {
            // Each stored value is assigned to the list under its name, carrying its stored index
            // and type.
            foreach (StoredParameter p in Parameters)
                list[p.Name] = new MAVLinkParam(p.Name, p.Value, p.Type) { ParamIndex = p.Index };
        }
    }
}
