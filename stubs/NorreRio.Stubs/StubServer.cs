// Host of the stand-ins for the local Melreria API and the online portal, for development and
// tests: not the real services. Run it with
//   dotnet run --project stubs/NorreRio.Stubs -- --urls http://127.0.0.1:7080
// or start it in-process with StubServer.Start().
using System.Text.Json.Nodes;

namespace NorreRio.Stubs;

/// <summary>A running stand-in server: its base URLs and its store.</summary>
public sealed class StubServer : IDisposable
{
    /// <summary>Base path of the local Melreria API (the program's default LocalApiUrl path).</summary>
    public const string LocalPath = "/api/melreria/";
    /// <summary>Base path of the portal (RemoteApiUrl = BaseUrl + PortalPath).</summary>
    public const string PortalPath = "/portal/api";

    public WebApplication App { get; }
    public Store Store { get; }
    /// <summary>The address it listens on, e.g. http://127.0.0.1:41234.</summary>
    public string BaseUrl { get; }
    public string LocalApiUrl => BaseUrl + LocalPath;
    public string RemoteApiUrl => BaseUrl + PortalPath;

    private StubServer(WebApplication app)
    {
        App = app;
        Store = app.Services.GetRequiredService<Store>();
        BaseUrl = app.Urls.First().TrimEnd('/');
    }

    /// <summary>
    /// Starts the stand-ins on url (port 0 = a free port), by default without the seed so that the
    /// caller puts in the rows it needs.
    /// </summary>
    public static StubServer Start(string url = "http://127.0.0.1:0", bool seed = false)
    {
        var app = Build(["--urls", url, "--seed", seed ? "true" : "false"]);
        app.StartAsync().GetAwaiter().GetResult();
        return new StubServer(app);
    }

    /// <summary>
    /// Builds the stand-ins. Arguments: --urls (default http://127.0.0.1:7080), --seed false to
    /// start empty instead of loading seed.json.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://127.0.0.1:7080");
        var store = new Store();
        if (builder.Configuration.GetValue("seed", true)) store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(store);

        var routes = new Dictionary<string, Func<JsonNode?, Reply>>();
        Melreria.Map(new Api(store.Local, LocalPath, routes));
        PortalApi.Map(new Api(store.Portal, PortalPath + "/", routes));
        SyncService.Map(new Api(store.Portal, SyncService.BasePath, routes));

        var app = builder.Build();
        // Exactly the listed paths, POST only; anything else is 404.
        app.Run(async ctx =>
        {
            if (!HttpMethods.IsPost(ctx.Request.Method) || !routes.TryGetValue(ctx.Request.Path.Value ?? "", out var route))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var body = J.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            Reply reply;
            lock (store) reply = route(body);
            ctx.Response.StatusCode = reply.Status;
            if (reply.Body == null) return;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync(reply.Body.ToJsonString());
        });
        return app;
    }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)App).Dispose();
    }
}

public static class Program
{
    public static void Main(string[] args) => StubServer.Build(args).Run();
}
