/*
 * Part of the Fenix EFB stand-in: its GraphQL endpoint, for the requests the connector sends there.
 * A request is {"query": ..., "variables": {...}}; the operation's selection is read (its header,
 * "query NAME" or "mutation NAME($v: Type!)", is passed over) and answered field by field:
 *   dataRef { ALIAS: dataRef(name: "N") { value } }       the value of a data ref
 *   dataRef { ALIAS: writeInt|writeFloat|writeBool|writeString(name: "N", value: V) }
 *                                                         writes V (a literal or a $variable), answers true
 *   settings { state { settings { key value } } }         the aircraft's settings
 *   settings { setSetting(setSetting: {key, value, persist}) { success } }
 *                                                         sets a setting for as long as the EFB runs
 * Answers are {"data": {...}} under the aliases asked for; a request it can't answer gets
 * {"errors": [{"message": ...}]} and changes nothing after the field that failed.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using AddOnStandIns;
using Newtonsoft.Json.Linq;

namespace FenixEfb
{
    internal static class GraphQl
    {
        /// <summary>One field of a selection: alias, name, arguments (variables resolved) and its own selection.</summary>
        private sealed class Field
        {
            public string Alias;
            public string Name;
            public readonly Dictionary<string, JToken> Arguments = new Dictionary<string, JToken>();
            public List<Field> Selection = new List<Field>();
            public string Key => Alias ?? Name;
        }

        /// <summary>The tokens of a query: strings, numbers, names and $variables, punctuation; commas and blanks separate.</summary>
        private static readonly Regex Token = new Regex(@"""(?:\\.|[^""\\])*""|-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?|\$?[_A-Za-z][_0-9A-Za-z]*|[{}():!\[\]=@]");

        /// <summary>The settings set since the EFB started, by key; none persist.</summary>
        private static readonly ConcurrentDictionary<string, string> Settings = new ConcurrentDictionary<string, string>();

        /// <summary>The JSON types each write accepts for its value.</summary>
        private static readonly Dictionary<string, JTokenType[]> Writes = new Dictionary<string, JTokenType[]>
        {
            ["writeInt"] = new[] { JTokenType.Integer },
            ["writeFloat"] = new[] { JTokenType.Integer, JTokenType.Float },
            ["writeBool"] = new[] { JTokenType.Boolean },
            ["writeString"] = new[] { JTokenType.String },
        };

        public static JObject Execute(JObject request)
        {
            try
            {
                var tokens = Token.Matches((string)request["query"] ?? "").Cast<Match>().Select(match => match.Value).ToList();
                int at = tokens.IndexOf("{");
                if (at < 0) throw new FormatException("The request has no selection.");
                var data = new JObject();
                foreach (Field field in Selection(tokens, ref at, request["variables"] as JObject ?? new JObject()))
                {
                    data[field.Key] = field.Name switch
                    {
                        "dataRef" => DataRefFields(field.Selection),
                        "settings" => SettingsFields(field.Selection),
                        _ => throw new FormatException("Cannot query field \"" + field.Name + "\"."),
                    };
                }
                return new JObject { ["data"] = data };
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is Newtonsoft.Json.JsonException)
            {
                return new JObject { ["data"] = null, ["errors"] = new JArray(new JObject { ["message"] = ex.Message }) };
            }
        }

        /// <summary>Reads the selection that opens at tokens[at] ("{") and leaves at after its "}".</summary>
        private static List<Field> Selection(List<string> tokens, ref int at, JObject variables)
        {
            string Next(ref int i) => i < tokens.Count ? tokens[i++] : throw new FormatException("The request ends early.");
            string Peek(int i) => i < tokens.Count ? tokens[i] : "";
            var fields = new List<Field>();
            Next(ref at);
            while (Peek(at) != "}")
            {
                var field = new Field { Name = Next(ref at) };
                if (Peek(at) == ":")
                {
                    at++;
                    field.Alias = field.Name;
                    field.Name = Next(ref at);
                }
                if (Peek(at) == "(")
                {
                    at++;
                    while (Peek(at) != ")")
                    {
                        string argument = Next(ref at);
                        if (Next(ref at) != ":") throw new FormatException("Expected \":\" after argument " + argument + ".");
                        string value = Next(ref at);
                        field.Arguments[argument] = value.StartsWith("$")
                            ? variables[value.Substring(1)] ?? throw new FormatException("Variable \"" + value + "\" was not provided.")
                            : value is "true" or "false" or "null" || value.StartsWith("\"") || char.IsDigit(value[0]) || value[0] == '-'
                                ? JToken.Parse(value)
                                : new JValue(value);
                    }
                    at++;
                }
                if (Peek(at) == "{") field.Selection = Selection(tokens, ref at, variables);
                fields.Add(field);
            }
            Next(ref at);
            return fields;
        }

        /// <summary>Answers the reads and writes of a dataRef selection, in order.</summary>
        private static JObject DataRefFields(List<Field> fields)
        {
            var result = new JObject();
            foreach (Field field in fields)
            {
                if (!field.Arguments.TryGetValue("name", out JToken name) || name.Type != JTokenType.String)
                    throw new FormatException(field.Name + " needs a name.");
                if (field.Name == "dataRef")
                {
                    result[field.Key] = new JObject { ["value"] = DataRefs.Read((string)name) };
                    continue;
                }
                if (!Writes.TryGetValue(field.Name, out JTokenType[] types))
                    throw new FormatException("Cannot query field \"" + field.Name + "\" on type \"DataRef\".");
                if (!field.Arguments.TryGetValue("value", out JToken value) || !types.Contains(value.Type))
                    throw new FormatException(field.Name + " of " + name + " got a value of the wrong type.");
                DataRefs.Write((string)name, value);
                result[field.Key] = true;
            }
            return result;
        }

        /// <summary>Answers the state read and the setSetting writes of a settings selection, in order.</summary>
        private static JObject SettingsFields(List<Field> fields)
        {
            var result = new JObject();
            foreach (Field field in fields)
            {
                if (field.Name == "state")
                {
                    result[field.Key] = new JObject { ["settings"] = AircraftSettings() };
                    continue;
                }
                if (field.Name != "setSetting")
                    throw new FormatException("Cannot query field \"" + field.Name + "\" on type \"Settings\".");
                if (!field.Arguments.TryGetValue("setSetting", out JToken input) || input is not JObject setting ||
                    setting["key"]?.Type != JTokenType.String || setting["value"] == null)
                    throw new FormatException("setSetting needs a key and a value.");
                Settings[(string)setting["key"]] = (string)setting["value"];
                result[field.Key] = new JObject { ["success"] = true };
            }
            return result;
        }

        /// <summary>
        /// The aircraft's settings the connector reads: type_code, the variant loaded in the
        /// simulator (its package folder FNX_319, FNX_320 or FNX_321, or empty for another
        /// aircraft), act_count, the A321's additional centre tanks (none fitted), and the settings
        /// set since the EFB started (the SimBrief id, for example).
        /// </summary>
        private static JArray AircraftSettings()
        {
            Match variant = Regex.Match((string)SimulatorStateFile.Read()["AircraftLoaded"] ?? "", @"FNX_(3\d\d)", RegexOptions.IgnoreCase);
            var settings = new Dictionary<string, string>(Settings)
            {
                ["type_code"] = variant.Success ? "A" + variant.Groups[1].Value : "",
                ["act_count"] = "0",
            };
            return new JArray(settings.Select(setting => new JObject { ["key"] = setting.Key, ["value"] = setting.Value }));
        }
    }
}
