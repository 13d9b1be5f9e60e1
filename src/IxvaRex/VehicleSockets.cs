// Parsing of the JSON describing the sockets of PX4 vehicles: which serial port can take which service,
// which parameters belong to that service and which combinations are allowed.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace torsaFen.IxvaRex
{
    // The structure of the sockets configuration JSON.
    public class SocketsConfig
    {
        /// <summary>
        /// Compared with Format in parse: a file of any other format leaves Config null and sets
        /// Problem.
        /// </summary>
        public const int KnownFormat = 1;

        [JsonProperty("format")]
        public int Format;

        /// <summary>
        /// The lists start empty, so JSON lacking one of these keys still gives an empty list; a
        /// key present with an explicit null sets the field to null.
        /// </summary>
        [JsonProperty("sockets")]
        public List<Socket> Sockets = new List<Socket>();

        [JsonProperty("profiles")]
        public List<Profile> Profiles = new List<Profile>();

        [JsonProperty("rules")]
        public RuleSet Rules = new RuleSet();

        [JsonProperty("parameter_sets")]
        public List<ParameterSet> ParameterSets = new List<ParameterSet>();

        public class Socket
        {
            /// <summary>
            /// Integer fields absent from the JSON keep the default 0, and absent booleans read
            /// false.
            /// </summary>
            [JsonProperty("uart")]
            public int Uart;

            [JsonProperty("device")]
            public string Device;

            [JsonProperty("name")]
            public string Name;

            // The parameters this socket is configured with.
            [JsonProperty("profile_parameter")]
            public string ProfileParameter;

            [JsonProperty("baud_parameter")]
            public string BaudParameter;

            [JsonProperty("rate_parameter")]
            public string RateParameter;
        }

        public class Profile
        {
            [JsonProperty("number")]
            public int Number;

            [JsonProperty("name")]
            public string Name;

            [JsonProperty("kind")]
            public string Kind;

            [JsonProperty("max_uarts")]
            public int MaxUarts;

            [JsonProperty("uses_baud")]
            public bool UsesBaud;

            [JsonProperty("baud_auto")]
            public bool BaudAuto;

            [JsonProperty("uses_rate")]
            public bool UsesRate;
        }

        public class RuleSet
        {
            [JsonProperty("excluded_pairs")]
            public List<ExcludedPair> ExcludedPairs = new List<ExcludedPair>();

            [JsonProperty("requires")]
            public List<Requirement> Requires = new List<Requirement>();
        }

        public class ExcludedPair
        {
            [JsonProperty("profiles")]
            public List<int> Profiles = new List<int>();

            [JsonProperty("parameters")]
            public List<string> Parameters = new List<string>();
        }

        public class Requirement
        {
            [JsonProperty("profile")]
            public int Profile;

            /// <summary>
            /// The JSON key is "requires", the same key as the RuleSet list, but here it fills the
            /// single integer field Required.
            /// </summary>
            [JsonProperty("requires")]
            public int Required;
        }

        public class ParameterSet
        {
            [JsonProperty("name")]
            public string Name;

            // The parameter read to know which set is current.
            [JsonProperty("selector")]
            public string Selector;

            [JsonProperty("variants")]
            public List<Variant> Variants = new List<Variant>();
        }

        public class Variant
        {
            [JsonProperty("number")]
            public int Number;

            [JsonProperty("name")]
            public string Name;
        }
    }

    /// <summary>
    /// The sockets configuration read from the vehicle's metadata.
    /// It is used only while it has the format this reads.
    /// </summary>
    public static class VehicleSocketsConfig
    {
        /// <summary>
        /// parsedText holds the text last parsed; parsed and problem are its results, and at most
        /// one of them is non-null.
        /// </summary>
        private static readonly object sync = new object();
        private static string parsedText;
        private static SocketsConfig parsed;
        private static string problem;

        public static SocketsConfig Config
        {
            // Each read checks the metadata again first, so two reads can return different objects
            // if the file changed between them.
            get { parse(); return parsed; }
        }

        /// <summary>
        /// Why the configuration could not be read, null when it could be read or when there is no file.
        /// </summary>
        public static string Problem
        {
            get { parse(); return problem; }
        }

        private static void parse()
        {
            lock (sync)
            {
                // Metadata that is not Ready counts as having no text at all.
                string text = VehicleMetadata.SocketsConfigFile.Status == VehicleMetadataFile.State.Ready ? VehicleMetadata.SocketsConfigFile.Text : null;
                // String == compares contents, so unchanged text returns at once and callers keep
                // getting the same SocketsConfig instance; only new text is parsed.
                if (text == parsedText)
                    return;
                parsedText = text;
                parsed = null;
                problem = null;
                // With no text both results stay null, which is how Problem tells "no file" apart
                // from a bad file.
                if (text == null)
                    return;
                try
                {
                    SocketsConfig c = JsonConvert.DeserializeObject<SocketsConfig>(text);
                    // A JSON literal null deserializes to null and lands in the else branch with
                    // an empty format, giving "sockets configuration of format : torsaFen knows
                    // format 1"; format 2 gives "of format 2: torsaFen knows format 1".
                    if (c != null && c.Format == SocketsConfig.KnownFormat)
                        parsed = c;
                    else
                        problem = "sockets configuration of format " + (c == null ? (int?)null : c.Format) + ": torsaFen knows format " + SocketsConfig.KnownFormat;
                }
                catch (Exception ex)
                {
                    // Parse failures are kept as text rather than thrown, so Config is null and
                    // the reason is available only through Problem.
                    problem = "sockets configuration not readable: " + ex.Message;
                }
            }
        }
    }
}
