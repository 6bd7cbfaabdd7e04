using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorreRio.Helpers
{
    public static class JSONMapper
    {
        private static readonly Regex Placeholder = new(@"\{(\w+)\}");

        /// <summary>
        /// Merges the value objects into one (a later value of a name wins) and fills the user's
        /// map with it: a string that is only "{Name}" becomes that value, a "{Name}" inside a
        /// longer string its text. Without a map the merged values are the result. One element.
        /// </summary>
        public static JArray ApplySignatures(JArray values, string? map)
        {
            var merged = new JObject();
            foreach (var value in values.OfType<JObject>())
                merged.Merge(value);

            return new JArray(string.IsNullOrWhiteSpace(map) ? merged : Fill(JToken.Parse(map), merged));
        }

        private static JToken Fill(JToken template, JObject values)
        {
            JToken? Value(string name) => values.GetValue(name, StringComparison.OrdinalIgnoreCase);

            switch (template)
            {
                case JObject obj:
                    return new JObject(obj.Properties().Select(p => new JProperty(p.Name, Fill(p.Value, values))));
                case JArray array:
                    return new JArray(array.Select(item => Fill(item, values)));
                case JValue { Type: JTokenType.String } text:
                    var s = (string)text!;
                    var whole = Placeholder.Match(s);
                    if (whole.Success && whole.Length == s.Length)
                        return Value(whole.Groups[1].Value)?.DeepClone() ?? JValue.CreateNull();
                    return new JValue(Placeholder.Replace(s, m => Value(m.Groups[1].Value)?.ToString() ?? ""));
                default:
                    return template.DeepClone();
            }
        }

        /// <summary>
        /// A T-SQL script for the rows of [schema].[table]: a row that carries non-null key
        /// columns is updated where they match and inserted otherwise; a row without them is
        /// inserted. The bridge takes SQL text only, so values are written as literals. On
        /// failure the script is a comment starting "; Error generating SQL".
        /// </summary>
        public static string Json2Sql(JArray rows, string schema, string table, string[] keyColumns)
        {
            try
            {
                var target = $"[{schema}].[{table}]";
                var script = new StringBuilder();
                foreach (var row in rows.Cast<JObject>())
                {
                    var columns = row.Properties().ToList();
                    var keys = columns.Where(p => keyColumns.Contains(p.Name, StringComparer.OrdinalIgnoreCase) && p.Value.Type != JTokenType.Null).ToList();
                    var insert = $"INSERT INTO {target} ({string.Join(", ", columns.Select(p => $"[{p.Name}]"))}) " +
                                 $"VALUES ({string.Join(", ", columns.Select(p => Literal(p.Value)))})";
                    if (keys.Count == 0)
                    {
                        script.AppendLine(insert + ";");
                        continue;
                    }

                    var where = string.Join(" AND ", keys.Select(p => $"[{p.Name}] = {Literal(p.Value)}"));
                    var set = string.Join(", ", columns.Except(keys).Select(p => $"[{p.Name}] = {Literal(p.Value)}"));
                    script.AppendLine($"IF EXISTS (SELECT 1 FROM {target} WHERE {where})");
                    script.AppendLine(set.Length > 0 ? $"    UPDATE {target} SET {set} WHERE {where}" : "    SELECT 0");
                    script.AppendLine($"ELSE\n    {insert};");
                }
                return script.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                return $"; Error generating SQL for [{schema}].[{table}]: {ex.Message}";
            }
        }

        private static string Literal(JToken value) => value.Type switch
        {
            JTokenType.Null or JTokenType.Undefined => "NULL",
            JTokenType.Boolean => (bool)value ? "1" : "0",
            JTokenType.Integer or JTokenType.Float => Convert.ToString(((JValue)value).Value, CultureInfo.InvariantCulture)!,
            JTokenType.Date => $"'{(DateTime)value:yyyy-MM-ddTHH:mm:ss.fff}'",
            JTokenType.Object or JTokenType.Array => $"N'{value.ToString(Formatting.None).Replace("'", "''")}'",
            _ => $"N'{value.ToString().Replace("'", "''")}'"
        };
    }
}
