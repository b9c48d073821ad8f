/*
 * Starts a real agent host through AgentApi.Create in each test and drives it over HTTP and
 * SignalR at the address api.Url() reports. Each test stops the host at its end or in a finally
 * block, so no listener stays open for later tests. The tests compare the machine endpoints with
 * the local drive and check the event order of a restart. They also check the cookie and redirect
 * from the local authenticate endpoint and the once-a-second performance push over the agent hub.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using MeltaVel.Agent.Core;
using MeltaVel.Core.Models;
using MeltaVel.Core.Performances;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace MeltaVel.Tests.Agent;

public class ApiHostTests
{
    [Fact]
    public async Task MachineController_ServesThisMachinesDrivesAndPhysicalConfig()
    {
        var api = AgentApi.Create();
        await api.StartAsync();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri(api.Url()) };
            var drives = await http.GetFromJsonAsync<List<HardDriveInfo>>("api/Machine/GetHardDrives");
            // Only the root mount "/" is looked up, so the test expects a Unix-style file system
            // where a drive's letter is its mount path.
            var root = Assert.Single(drives!, d => d.Letter == "/");
            Assert.Equal(new DriveInfo("/").TotalSize, root.TotalSpace);
            // Used space is derived from the other two values: with 100 GB total and 40 GB free,
            // the endpoint must report 60 GB.
            Assert.Equal(root.TotalSpace - root.FreeSpace, root.UsedSpace);

            // The WMI probes fail here: the CPU and GPUs come back empty, the request still answers.
            var config = await http.GetFromJsonAsync<PhysicalDevices>("api/Machine/GetPhysicalConfig");
            Assert.NotNull(config!.CPU);
            // The physical config must carry the same drive list, compared by letter and in the
            // same order.
            Assert.Equal(drives!.Select(d => d.Letter), config.HardDrives.Select(d => d.Letter));
        }
        finally
        {
            await api.StopAsync();
        }
    }

    [Fact]
    public async Task RestartAsync_FiresStoppedStartingStarted_AndServesAgain()
    {
        var api = AgentApi.Create();
        var events = new List<string>();
        api.OnStarting += (_, _) => events.Add("Starting");
        api.OnStarted += (_, _) => events.Add("Started");
        api.OnStopped += (_, _) => events.Add("Stopped");

        await api.StartAsync();
        await api.RestartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(api.Url()) };
        Assert.True((await http.GetAsync("api/Machine/GetHardDrives")).IsSuccessStatusCode);
        await api.StopAsync();

        // A restart goes through a full stop before starting again, so Stopped sits between the
        // two Starting/Started pairs. After the final stop, Services is cleared.
        Assert.Equal(["Starting", "Started", "Stopped", "Starting", "Started", "Stopped"], events);
        Assert.Null(api.Services);
    }

    [Fact]
    public async Task Authenticate_GivesTheTokenCookieAndRedirects_Or401WithoutToken()
    {
        // With the file absent, the endpoint has no token to hand out and must answer 401.
        File.Delete(Const.AuthDllPath);
        var api = AgentApi.Create();
        await api.StartAsync();
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                { BaseAddress = new Uri(api.Url()) };
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/Local/Authenticate")).StatusCode);

            // An unsigned token that carries only a name claim; the endpoint is expected to read
            // that name into AgentStorage.Username.
            var token = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: [new Claim("name", "Alice")]));
            await File.WriteAllTextAsync(Const.AuthDllPath, token);
            var response = await http.GetAsync("api/Local/Authenticate");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal(api.Get<IConfiguration>()["LauncherUrl"], response.Headers.Location!.OriginalString);
            // Cookies are turned off on the handler so the raw Set-Cookie header stays visible; it
            // must begin with the token value.
            Assert.StartsWith($"token={token};", response.Headers.GetValues("Set-Cookie").Single());
            Assert.Equal("Alice", api.Get<AgentStorage>().Username);
        }
        finally
        {
            File.Delete(Const.AuthDllPath);
            await api.StopAsync();
        }
    }

    [Fact]
    public async Task PerformanceInfos_AreSentEverySecond_UntilStopped()
    {
        var api = AgentApi.Create();
        await api.StartAsync();
        try
        {
            await using var hub = new HubConnectionBuilder().WithUrl(api.Url() + "/agentHub").Build();
            var values = new ConcurrentQueue<PerformanceData>();
            hub.On<PerformanceData>("PerformanceInfos", values.Enqueue);
            await hub.StartAsync();

            await hub.InvokeAsync("StartPerformanceInfos");
            // At least two messages are awaited, so the check covers repeated pushes and not just
            // the first one.
            await AgentApi.WaitUntil(() => values.Count >= 2, 5);
            Assert.All(values, v =>
            {
                Assert.InRange(v.CpuUsage, 0, 100);
                Assert.InRange(v.MemoryUsage, 0.01, 100);
                Assert.InRange(v.MemoryUsedBytes, 1, v.MemoryTotalBytes);
            });

            await hub.InvokeAsync("StopPerformanceInfos");
            // The short pause lets a message already in flight arrive before the count is taken.
            // The next 2.2 s wait spans more than two one-second ticks, so any further push would
            // raise the count.
            await Task.Delay(300);
            var count = values.Count;
            await Task.Delay(2200);
            Assert.Equal(count, values.Count);
        }
        finally
        {
            await api.StopAsync();
        }
    }
}
