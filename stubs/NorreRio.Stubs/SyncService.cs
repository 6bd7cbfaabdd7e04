// Stand-in for the transaction sync service of the Melreria-file upload (settings SyncApiBaseUrl
// and SyncApiKey, served here under /sync), for development and tests: not the real service. It
// keeps its rows in the portal side of the store.
using System.Text.Json.Nodes;

namespace NorreRio.Stubs;

internal static class SyncService
{
    public const string BasePath = "/sync/";

    public static readonly Dictionary<string, TableSpec> Specs = new()
    {
        ["sync-tran"] = new("DatabaseNameTrMaster,TransactionID"),
        ["sync-windows"] = new("Endpoint,Key"),
    };

    public static void Map(Api api)
    {
        var tables = api.Tables;
        // The keys of a finished window ("transactions") and of the resets handled.
        foreach (var endpoint in new[] { "transactions", "transactions-reset" })
            api.On(endpoint, b =>
            {
                foreach (var key in (b as JsonArray ?? []).Select(k => k?.GetValue<string>()))
                    tables.Upsert("sync-windows", new JsonObject { ["Endpoint"] = endpoint, ["Key"] = key }, changed: false);
                return Reply.Ok();
            });
        // Rows pushed from a Melreria file; the pull hands back, once, the rows of that file that
        // were changed on the service's side.
        api.Upsert("transactions/push", "sync-tran");
        api.On("transactions/pull", b =>
        {
            var rows = tables.Get("sync-tran").Where(r => J.S(r, "DatabaseNameTrMaster") == J.S(b, "WmFileName") && Api.Changed(r)).ToList();
            foreach (var r in rows) r["needs_sync"] = false;
            return Reply.Ok(new JsonArray(rows.Select(r => (JsonNode)J.Shape(r)).ToArray()));
        });
    }
}
