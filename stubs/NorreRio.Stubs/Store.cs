// Stand-in store behind the stand-ins for the local Melreria API and the online portal, for
// development and tests: in-memory JSON rows, not the real services or their databases.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRio.Stubs;

/// <summary>
/// How rows of one table are matched on upsert. Key: comma-separated fields compared within the
/// row's CompanyKey/DivisionKey (not when all are blank, or when Id is among them and blank). Alt:
/// fields tried next, only when all of them are filled. Id: field given the next free number when a row
/// is stored without one (as text when TextId).
/// </summary>
public sealed record TableSpec(string Key, string? Alt = null, string? Id = null, bool TextId = false);

/// <summary>All the stand-ins' data: the desktop side (Local) and the portal side (Portal).</summary>
public sealed class Store
{
    public Tables Local { get; }
    public Tables Portal { get; }

    public Store()
    {
        Local = new Tables(this, Melreria.Specs, "hrmaster");
        Portal = new Tables(this, PortalApi.Specs.Concat(SyncService.Specs).ToDictionary(), "employees");
    }

    /// <summary>
    /// Loads a seed file: {"CompanyKey", "DivisionKey", "local": {table: [rows]}, "portal": {…}}.
    /// Rows without CompanyKey/DivisionKey get the file's; rows count as changed unless they say
    /// "needs_sync": false.
    /// </summary>
    public void Load(string path)
    {
        var seed = (JsonObject)J.Parse(File.ReadAllText(path))!;
        foreach (var (side, tables) in new[] { ("local", Local), ("portal", Portal) })
            foreach (var (table, rows) in seed[side]?.AsObject() ?? new JsonObject())
                foreach (var row in J.Objects(rows))
                {
                    foreach (var scope in new[] { "CompanyKey", "DivisionKey" })
                        if (J.S(row, scope) == null && seed[scope] is JsonNode v) row[scope] = v.DeepClone();
                    tables.Put(table, row, row["needs_sync"]?.GetValue<bool>() ?? true);
                }
    }
}

/// <summary>
/// The tables of one side. A row is a JSON object whose property names match case-insensitively;
/// its "needs_sync" property is the sync flag: true = changed on this side since the last reset.
/// </summary>
public sealed class Tables
{
    private readonly object gate;
    private readonly Dictionary<string, TableSpec> specs;
    private readonly string employees;
    private readonly Dictionary<string, List<JsonObject>> tables = new();

    internal Tables(object gate, Dictionary<string, TableSpec> specs, string employees)
    {
        this.gate = gate;
        this.specs = specs;
        this.employees = employees;
    }

    /// <summary>The rows of a table, live objects in a copied list.</summary>
    public IReadOnlyList<JsonObject> Rows(string table)
    {
        lock (gate) return Get(table).ToList();
    }

    /// <summary>
    /// Inserts or updates a row by the table's key and returns the stored row; changed = true
    /// makes it come back for "~" until a reset.
    /// </summary>
    public JsonObject Put(string table, JsonObject row, bool changed = true)
    {
        lock (gate) return Upsert(table, J.Clone(row), changed);
    }

    public bool Remove(string table, JsonObject row)
    {
        lock (gate) return Get(table).Remove(row);
    }

    internal List<JsonObject> Get(string table) =>
        tables.TryGetValue(table, out var rows) ? rows : tables[table] = new List<JsonObject>();

    internal IEnumerable<string> Names => tables.Keys;

    /// <summary>Rows of the company and division named in the body (either may be absent).</summary>
    internal IEnumerable<JsonObject> Scoped(string table, JsonNode? body) =>
        Get(table).Where(r => J.Same(r, body, "CompanyKey") && J.Same(r, body, "DivisionKey"));

    internal JsonObject Upsert(string table, JsonObject row, bool changed)
    {
        J.Naive(row);
        Derive(table, row);
        var spec = specs.GetValueOrDefault(table) ?? new TableSpec("id", Id: "id");
        var rows = Get(table);
        var scope = rows.Where(r => J.Same(r, row, "CompanyKey") && J.Same(r, row, "DivisionKey")).ToList();
        var key = spec.Key.Split(',');
        JsonObject? hit = null;
        if (key.Any(k => J.S(row, k) != null) && (spec.Id == null || !key.Contains(spec.Id) || J.S(row, spec.Id) != null))
            hit = scope.FirstOrDefault(r => key.All(k => J.S(r, k) == J.S(row, k)));
        var alt = spec.Alt?.Split(',');
        if (hit == null && alt != null && alt.All(k => J.S(row, k) != null))
            hit = scope.FirstOrDefault(r => alt.All(k => J.S(r, k) == J.S(row, k)));
        if (hit == null) rows.Add(hit = J.Obj());
        foreach (var (name, value) in row.ToList()) hit[name] = value?.DeepClone();
        if (spec.Id != null && J.S(hit, spec.Id) == null)
        {
            var next = rows.Select(r => int.TryParse(J.S(r, spec.Id), out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
            hit[spec.Id] = spec.TextId ? JsonValue.Create(next.ToString()) : JsonValue.Create(next);
        }
        hit["needs_sync"] = changed;
        return hit;
    }

    /// <summary>
    /// Rows sent without CompanyKey, DivisionKey, EmployeeKey or Num take them from the employee
    /// they name (by EmployeeKey, else by Num), as the services would from their employee table.
    /// </summary>
    private void Derive(string table, JsonObject row)
    {
        if (table == employees) return;
        var by = J.S(row, "EmployeeKey") != null ? "EmployeeKey" : J.S(row, "Num") != null ? "Num" : null;
        if (by == null) return;
        var emp = Get(employees).FirstOrDefault(e => J.S(e, by) == J.S(row, by)
            && J.Same(e, row, "CompanyKey") && J.Same(e, row, "DivisionKey"));
        if (emp == null) return;
        foreach (var name in new[] { "CompanyKey", "DivisionKey", "EmployeeKey", "Num" })
            if (J.S(row, name) == null && emp[name] is JsonNode v) row[name] = v.DeepClone();
    }
}

/// <summary>JSON helpers: case-insensitive objects, plain text values, reply shapes.</summary>
internal static class J
{
    public static readonly JsonNodeOptions CI = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex Offset = new(@"^(\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d+)?)[+-]\d\d:\d\d$");

    public static JsonObject Obj() => new(CI);

    public static JsonNode? Parse(string text) => string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text, CI);

    public static JsonObject Clone(JsonObject row) => (JsonObject)Parse(row.ToJsonString())!;

    public static IEnumerable<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray a ? a.OfType<JsonObject>() : node is JsonObject o ? new[] { o } : Array.Empty<JsonObject>();

    /// <summary>A value as text for comparing keys; null, "" and 0 all count as blank (null).</summary>
    public static string? S(JsonNode? obj, string name)
    {
        var v = (obj as JsonObject)?[name];
        var s = v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
        return s is "" or "0" ? null : s;
    }

    /// <summary>True when the body does not name this field or the row has the same value.</summary>
    public static bool Same(JsonObject row, JsonNode? body, string name) => S(body, name) is not string v || S(row, name) == v;

    public static int Period(JsonObject row, string year, string month) =>
        int.Parse(S(row, year) ?? "0") * 100 + int.Parse(S(row, month) ?? "0");

    /// <summary>Timestamps sent with a zone offset are kept as the wall-clock time they name.</summary>
    public static void Naive(JsonObject row)
    {
        foreach (var (name, value) in row.ToList())
            if (value?.GetValueKind() == JsonValueKind.String && Offset.Match(value.GetValue<string>()) is { Success: true } m)
                row[name] = m.Groups[1].Value;
    }

    /// <summary>
    /// A row as sent back: nulls left out (the client cannot read null into its value types).
    /// "to=from" pairs in alias add fields under the names a reader expects; a projection (only)
    /// sends just the listed names, spelt exactly, for the case-sensitive readers.
    /// </summary>
    public static JsonObject Shape(JsonObject row, string? alias = null, string? only = null)
    {
        var o = only == null ? Obj() : new JsonObject();
        if (only == null)
            foreach (var (name, value) in row)
                if (value != null) o[name] = value.DeepClone();
        foreach (var pair in (only ?? alias ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var (to, from) = (pair.Split('=')[0], pair.Split('=')[^1]);
            if (row[from] is JsonNode v) o[to] = v.DeepClone();
        }
        return o;
    }

    /// <summary>
    /// Rows whose fields equal the body's: "body=row" pairs joined by ',', alternatives by '|'.
    /// Pairs whose body value is blank are left out; the first alternative that finds rows wins.
    /// </summary>
    public static List<JsonObject> Match(IEnumerable<JsonObject> rows, JsonObject body, string match)
    {
        foreach (var alt in match.Split('|'))
        {
            var pairs = alt.Split(',').Select(p => (Body: p.Split('=')[0], Row: p.Split('=')[^1]))
                .Where(p => S(body, p.Body) != null).ToList();
            var hits = pairs.Count == 0 ? new List<JsonObject>() : rows.Where(r => pairs.All(p => S(r, p.Row) == S(body, p.Body))).ToList();
            if (hits.Count > 0) return hits;
        }
        return new List<JsonObject>();
    }
}
