/*
 * Describes a command by its component and command names, and also reads either name straight from
 * raw JSON text without deserializing the whole object. Both static readers stream tokens through
 * a JsonTextReader and use the same scan, differing only in the property name they match.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace MicroscopeCommon.Commands
{
    public class CommandGeneric
    {
        /// <summary>
        /// With JsonRequired, Newtonsoft deserialization fails if this property is absent from the
        /// JSON.
        /// </summary>
        [JsonRequired]
        public string ComponentName { get; set; }
        [JsonRequired]
        public string CommandName { get; set; }
        public static string GetComponentName(string jsonString)
        {
            using (var reader = new JsonTextReader(new StringReader(jsonString)))
            {
                while (reader.Read())
                {
                    // Structural tokens such as StartObject carry a null Value, so only property
                    // names and primitive values reach the name check.
                    if (reader.Value != null)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            // The first match in document order wins at any depth, e.g.
                            // {"A":{"ComponentName":"X"},"ComponentName":"Y"} returns "X".
                            if (reader.Value.ToString() == "ComponentName")
                            {
                                if (reader.Read())
                                {
                                    // A non-string value, such as "ComponentName": 5, is skipped
                                    // and the scan continues with later tokens.
                                    if (reader.TokenType == JsonToken.String)
                                    {
                                        return (string)reader.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Null means no property with a string value was found.
            return null;
        }

        /// <summary>
        /// Same scan as GetComponentName, matched on "CommandName".
        /// </summary>
        public static string GetCommandName(string jsonString)
        {
            using (var reader = new JsonTextReader(new StringReader(jsonString)))
            {
                while (reader.Read())
                {
                    if (reader.Value != null)
                    {
                        if (reader.TokenType == JsonToken.PropertyName)
                        {
                            if (reader.Value.ToString() == "CommandName")
                            {
                                if (reader.Read())
                                {
                                    if (reader.TokenType == JsonToken.String)
                                    {
                                        return (string)reader.Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
