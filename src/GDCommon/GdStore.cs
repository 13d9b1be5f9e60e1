/*
 * Keeps one parameter set per autopilot id as a JSON file under GdStore in the user data folder.
 * Offering a set overwrites any earlier file for that id, and an id without a file reads as null.
 */
using Newtonsoft.Json;
using System.IO;
using torsaFen.IxvaRex;

namespace torsaFen.GDCommon
{
    /// <summary>
    /// The shared store of parameter sets, as JSON under GdStore/ in the user data folder.
    /// </summary>
    public static class GdStore
    {
        private static string FileOf(string autopilotId)
        {
            return Path.Combine(Utilities.Settings.GetUserDataDirectory(), "GdStore", autopilotId + ".json");
        }

        public static StoredParameterSet TryGetParameterSet(string autopilotId)
        {
            string path = FileOf(autopilotId);
            // A file that exists but holds malformed JSON makes DeserializeObject throw rather
            // than give null.
            return File.Exists(path) ? JsonConvert.DeserializeObject<StoredParameterSet>(File.ReadAllText(path)) : null;
        }

        public static void OfferParameterSet(StoredParameterSet set)
        {
            string path = FileOf(set.AutopilotId);
            // Creates the GdStore folder on first use and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(set));
        }
    }
}
