using Dapper;
using MeltaVel.Server.Detector.Core;
using MeltaVel.Server.Detector.Core.HostedServices;
using MeltaVel.Server.Detector.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// game_server's columns are snake_case (game_slug → GameSlug).
DefaultTypeMap.MatchNamesWithUnderscores = true;
// On this machine, the `netstat -ano` that GameServerDetector runs is the stand-in in stubs/netstat.
Environment.SetEnvironmentVariable("PATH", Path.GetFullPath("../../stubs/netstat") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddSingleton<DataService>();
builder.Services.AddSingleton<GameServerDetector>();
builder.Services.AddSingleton<IRConService, RustRConService>();
builder.Services.AddHostedService<GameServerDetectorService>();
builder.Build().Run();
