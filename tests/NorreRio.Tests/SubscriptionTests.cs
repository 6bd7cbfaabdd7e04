using System.Collections.Concurrent;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using NorreRio.Models;
using Xunit;

namespace NorreRio.Tests;

[Collection(nameof(StandIns))]
public class SubscriptionTests(StandIns s)
{
    [Fact]
    public async Task TheStandInsRefusalReadsAsNoValidSubscription()
    {
        var reply = await s.Portal.GetSubscriptionStatusAsync("A_SUB", "HR MANAGEMENT", DateTime.Now, "S1", "PC1");

        Assert.True(reply.server_allowed);
        Assert.True(string.IsNullOrEmpty(reply.SubscriptionStatus));
        Assert.False(reply.full_sync || reply.reset);
    }

    [Fact]
    public async Task SubscriptionCheckRetriesAServerErrorOnceThenThrowsWithItsStatus()
    {
        await using var portal = new TinyServer(500);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Check(portal));

        // Two recorded bodies mean a 500 is tried once more before the exception escapes, still
        // carrying InternalServerError.
        Assert.Equal((HttpStatusCode.InternalServerError, 2), (ex.StatusCode, portal.Bodies.Count));
    }

    [Fact]
    public async Task SubscriptionNotFoundReachesTheCallerAsNotFound()
    {
        await using var portal = new TinyServer(404);

        // A 404 is not turned into an empty status; it reaches the caller as an exception.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => Check(portal));

        Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
    }

    /// <summary>
    /// Reuses the fixture's HttpClient against the given server's URL, with a log callback that
    /// drops every line.
    /// </summary>
    private Task<CompanySubscriptionStatus> Check(TinyServer portal) =>
        new FastapiAppHelper(s.Http, portal.Url, _ => { }).GetSubscriptionStatusAsync("A_SUB", "HR MANAGEMENT", DateTime.Now, "S1", "PC1");
}

/// <summary>A loopback server that answers every request with one status and keeps the bodies.</summary>
internal sealed class TinyServer : IAsyncDisposable
{
    private readonly WebApplication app;
    public ConcurrentQueue<string> Bodies { get; } = new();
    public string Url => app.Urls.First();

    public TinyServer(int status)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, so Url should only be read after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        app = builder.Build();
        app.Run(async ctx =>
        {
            // Every request, retries included, adds one body, and that count is what the retry
            // test checks.
            Bodies.Enqueue(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            ctx.Response.StatusCode = status;
        });
        // A constructor cannot await, so startup is waited on synchronously and the server is
        // listening before the constructor returns.
        app.StartAsync().GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
