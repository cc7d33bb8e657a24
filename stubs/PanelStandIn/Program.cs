// Stand-in for the MelnoLia control panel (HTTPS port) and, on a plain-HTTP port, for the status
// aggregator, the mesh bridge daemon, the npm-net engine and the /stub/ control calls. Loopback only.
using MelnoLia.Agent.Stubs.PanelStandIn;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.SignalR;

if (args.Length == 0 || args[0].StartsWith('-'))
{
    Console.Error.WriteLine("usage: PanelStandIn <state dir> [--https-port N] [--http-port N] [--npm-email E] [--npm-password P]");
    return 1;
}

var stateDir = Path.GetFullPath(args[0]);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args[1..], ContentRootPath = AppContext.BaseDirectory });
var httpsPort = builder.Configuration.GetValue("https-port", 5443);
var httpPort = builder.Configuration.GetValue("http-port", 5080);
var pki = Pki.LoadOrCreate(stateDir);
var state = new StandInState(pki,
    builder.Configuration["npm-email"] ?? "admin@example.com",
    builder.Configuration["npm-password"] ?? "changeme");

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton(state);
builder.Services.AddSignalR(o =>
{
    o.MaximumReceiveMessageSize = 4 * 1024 * 1024; // capability manifests outgrow the 32 KB default
    o.EnableDetailedErrors = true;
});
builder.WebHost.ConfigureKestrel(k =>
{
    k.ListenLocalhost(httpPort);
    k.ListenLocalhost(httpsPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
    {
        ServerCertificate = pki.ServerCertificate,
        // Enrol comes without a certificate; any certificate that is shown must chain to the CA.
        ClientCertificateMode = ClientCertificateMode.AllowCertificate,
        ClientCertificateValidation = (cert, _, _) => pki.IssuedByCa(cert),
    }));
});

var app = builder.Build();
var panel = app.MapGroup("").RequireHost($"*:{httpsPort}");
panel.MapPanel(state);
app.MapHub<AgentHub>("/hubs/agent").RequireHost($"*:{httpsPort}");
var plain = app.MapGroup("").RequireHost($"*:{httpPort}");
plain.MapPeers(state);
plain.MapStubControls(state, app.Services.GetRequiredService<IHubContext<AgentHub>>());

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine(
    $"panel https://localhost:{httpsPort}  peers+stub http://127.0.0.1:{httpPort}  token {pki.EnrolmentToken}  "
    + $"CA {Path.Combine(stateDir, "ca.pem")}  npm-net {state.Npm.Email}/{state.Npm.Password}"));
app.Run();
return 0;
