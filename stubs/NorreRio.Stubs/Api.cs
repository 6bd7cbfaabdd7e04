// The route families shared by the stand-ins for the local Melreria API and the online portal,
// for development and tests: not the real services.
using System.Text.Json.Nodes;

namespace NorreRio.Stubs;

/// <summary>A reply: status code and JSON body (none when null).</summary>
public readonly record struct Reply(int Status, JsonNode? Body = null)
{
    public static Reply Ok(JsonNode? body = null) => new(200, body);
    public static readonly Reply NotFound = new(404);
}

/// <summary>
/// Registers the handlers of one side under its base path. Every handler runs under the store's
/// lock and answers from what the store holds.
/// </summary>
internal sealed class Api(Tables tables, string basePath, Dictionary<string, Func<JsonNode?, Reply>> routes)
{
    public Tables Tables => tables;

    public void On(string path, Func<JsonNode?, Reply> handler)
    {
        var url = basePath + path;
        // A path that is both a fetch and an upload (Melreria companyfiles, edcodes, …) is told
        // apart by its body: an array is an upload, an object a fetch.
        routes[url] = routes.TryGetValue(url, out var first) ? b => b is JsonArray ? handler(b) : first(b) : handler;
    }

    /// <summary>"*" = all rows of the company and division, "~" = changed rows only.</summary>
    public void Fetch(string path, string table, string? alias = null, string? only = null, string? wrap = null) => On(path, b =>
    {
        var changedOnly = new[] { "EmployeeKey", "num", "code", "mode" }.Select(n => J.S(b, n)).FirstOrDefault(v => v != null) == "~";
        var rows = new JsonArray(tables.Scoped(table, b).Where(r => !changedOnly || Changed(r))
            .Select(r => (JsonNode)J.Shape(r, alias, only)).ToArray());
        return Reply.Ok(wrap == null ? rows : new JsonObject { ["success"] = true, ["count"] = rows.Count, [wrap] = rows });
    });

    /// <summary>Clears the flag on every row of the company and division.</summary>
    public void ResetAll(string path, string? table) => On(path, b =>
    {
        foreach (var r in table == null ? [] : tables.Scoped(table, b)) r["needs_sync"] = false;
        return Reply.Ok();
    });

    /// <summary>Clears the flag on the rows listed in the body (see J.Match).</summary>
    public void ResetRows(string path, string table, string match) => On(path, b =>
    {
        foreach (var item in J.Objects(b))
            foreach (var r in J.Match(tables.Scoped(table, item), item, match)) r["needs_sync"] = false;
        return Reply.Ok();
    });

    /// <summary>
    /// Stores a batch (a bare array, the array under wrap, or one object) as not changed on this
    /// side. ingest: "a>b" renames a field of the sent row, "a+b" copies it. newChanged: rows the
    /// batch inserts count as changed, for "~" to return them.
    /// </summary>
    public void Upsert(string path, string table, string? wrap = null, string? ingest = null, bool newChanged = false) => On(path, b =>
    {
        var rows = Store(table, b, wrap, ingest, newChanged);
        return Reply.Ok(new JsonObject { ["count"] = rows.Count });
    });

    public List<JsonObject> Store(string table, JsonNode? body, string? wrap, string? ingest, bool newChanged = false)
    {
        var rows = J.Objects(wrap != null && body is JsonObject o ? o[wrap] : body).Select(J.Clone).ToList();
        foreach (var row in rows)
            foreach (var op in (ingest ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var (from, to) = (op.Split('>', '+')[0], op.Split('>', '+')[1]);
                if (row[from] is not JsonNode v) continue;
                if (op.Contains('>')) row.Remove(from);
                row[to] = v.DeepClone();
            }
        return rows.Select(r =>
        {
            var before = tables.Get(table).Count;
            var row = tables.Upsert(table, r, changed: false);
            if (newChanged && tables.Get(table).Count > before) row["needs_sync"] = true;
            return row;
        }).ToList();
    }

    /// <summary>
    /// Deletes the matching rows (see J.Match) from each listed table; 404 when the first table
    /// had none, unless the caller throws on 404 (always200).
    /// </summary>
    public void Delete(string path, string table, string match, bool always200 = false) => On(path, b =>
    {
        var found = false;
        foreach (var (name, i) in table.Split(',').Select((n, i) => (n, i)))
            foreach (var r in J.Match(tables.Scoped(name, b), (JsonObject)b!, match))
                found |= tables.Get(name).Remove(r) && i == 0;
        return found || always200 ? Reply.Ok() : Reply.NotFound;
    });

    /// <summary>Deletes the company's rows (every division) from period (Yearx, Period) on.</summary>
    public void PeriodForward(string path, string table) => On(path, b =>
    {
        var from = J.Period((JsonObject)b!, "Yearx", "Period");
        var n = tables.Get(table).RemoveAll(r => J.Same(r, b, "CompanyKey") && J.Period(r, "YEARZ", "MONTHZ") >= from);
        return Reply.Ok(new JsonObject { ["deleted"] = n });
    });

    public static bool Changed(JsonObject row) => row["needs_sync"]?.GetValue<bool>() == true;
}
