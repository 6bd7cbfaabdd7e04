using System.Text.Json.Nodes;
using NorreRio.Stubs;
using Xunit;

namespace NorreRio.Tests;

/// <summary>
/// The two stand-ins, started once in-process on a free loopback port, and the two clients built
/// as MainWindow builds them. Each test works in a company of its own, so tests do not share rows.
/// </summary>
public sealed class StandIns : IDisposable
{
    public StubServer Server { get; } = StubServer.Start();
    public HttpClient Http { get; } = new();
    public List<string> Log { get; } = new();
    public List<string> ErrorLog { get; } = new();
    public MelreriaApiHelper Desktop { get; }
    public FastapiAppHelper Portal { get; }

    public StandIns()
    {
        Desktop = new MelreriaApiHelper(Http, Server.LocalApiUrl, Add, (path, stamp, message) => { lock (ErrorLog) ErrorLog.Add(message); });
        Portal = new FastapiAppHelper(Http, Server.RemoteApiUrl, Add);
    }

    private void Add(string line) { lock (Log) Log.Add(line); }

    /// <summary>A row put on the desktop side as changed there.</summary>
    public JsonObject OnDesktop(string table, object row) => Server.Store.Local.Put(table, ToJson(row));

    /// <summary>A row put on the portal side as changed online.</summary>
    public JsonObject OnPortal(string table, object row) => Server.Store.Portal.Put(table, ToJson(row));

    public IReadOnlyList<JsonObject> DesktopRows(string table, string company) =>
        Server.Store.Local.Rows(table).Where(r => (string?)r["CompanyKey"] == company).ToList();

    public IReadOnlyList<JsonObject> PortalRows(string table, string company) =>
        Server.Store.Portal.Rows(table).Where(r => (string?)r["CompanyKey"] == company).ToList();

    private static JsonObject ToJson(object row) => JsonNode.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(row))!.AsObject();

    public void Dispose()
    {
        Http.Dispose();
        Server.Dispose();
    }
}

[CollectionDefinition(nameof(StandIns))]
public class StandInsCollection : ICollectionFixture<StandIns> { }
