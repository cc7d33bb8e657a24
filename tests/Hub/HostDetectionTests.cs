/*
 * Tests DynamicServiceDetector and HostServiceDetector with a FakeProcessRunner that answers
 * dpkg-query, systemctl and docker calls, and PanelApiClient with an HttpMessageHandler that
 * records requests. The dynamic test fetches rules from the panel, matches them against packages,
 * units, an open port, this process's name and container images, then posts the detections back.
 * It reads /proc/self/comm, so it needs Linux.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using MelnoLia.Agent.Core.HostDetection;
using MelnoLia.Agent.Core.Processes;
using MelnoLia.Agent.Hub;
using MelnoLia.Agent.Tests.Fakes;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class HostDetectionTests
{
    private sealed class PanelHandler(string rulesJson) : HttpMessageHandler
    {
        /// <summary>
        /// Each entry is the method plus path and query, with the body if there was one, in call
        /// order.
        /// </summary>
        public List<(string Request, string? Body)> Requests { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add(($"{request.Method} {request.RequestUri!.PathAndQuery}",
                request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken)));
            // GET requests get the rules JSON; any other method gets an empty object.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(request.Method == HttpMethod.Get ? rulesJson : "{}", Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Dynamic_rules_are_fetched_matched_on_the_host_and_reported()
    {
        // Port 0 lets the OS pick a free port; the listener keeps it open so the port rule has a
        // real port to match.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The kernel's name for the running test process, trailing newline removed, so processName
        // rules can match it.
        var comm = File.ReadAllText("/proc/self/comm").TrimEnd('\n');
        var rules = JsonSerializer.Serialize(new object[]
        {
            new { pluginName = "pkg", isEnabled = true, packageNames = new[] { "apache2", "nginx" } },
            new { pluginName = "pkg", isEnabled = true, processNames = new[] { comm } },
            new { pluginName = "unit", isEnabled = true, systemdUnits = new[] { "idle.service", "busy.service" } },
            new { pluginName = "port", isEnabled = true, ports = new[] { new { port, protocol = "TCP" } } },
            new { pluginName = "proc", isEnabled = true, processNames = new[] { comm } },
            new { pluginName = "image", isEnabled = true, containerImages = new[] { "redis" } },
            new { pluginName = "off", isEnabled = false, packageNames = new[] { "nginx" } },
        });
        var runner = new FakeProcessRunner
        {
            Answer = r => (r.FileName, r.Arguments.LastOrDefault()) switch
            {
                ("dpkg-query", _) => new ProcessRunResult(0, "rc \tapache2\nii \tnginx\n", "", false),
                ("systemctl", "busy.service") => new ProcessRunResult(0, "", "", false),
                ("systemctl", _) => new ProcessRunResult(3, "", "", false),
                ("docker", _) => new ProcessRunResult(0, "docker.io/library/redis:7\n", "", false),
                _ => new ProcessRunResult(127, "", "not found", false),
            },
        };
        var panel = new PanelHandler(rules);
        var http = new HttpClient(panel) { BaseAddress = new Uri("https://panel.test") };
        var detector = new DynamicServiceDetector(http, runner, NullLogger<DynamicServiceDetector>.Instance, "1.2.3-beta");

        await detector.RefreshRulesAsync(CancellationToken.None);
        var found = await detector.DetectAsync(CancellationToken.None);
        await new PanelApiClient(http, Guid.Empty, NullLogger<PanelApiClient>.Instance).ReportDetectionsAsync(found, CancellationToken.None);

        // Sorted before comparing, so detection order doesn't matter; ports are reported as
        // number/tcp in lower case.
        Assert.Equal(
            ["image containerImage docker.io/library/redis:7", "pkg package nginx", $"port port {port}/tcp",
             $"proc processName {comm}", "unit systemdUnit busy.service"],
            found.Select(d => $"{d.PluginName} {d.MatchMethod} {d.MatchValue}").Order());
        // The first request fetches the rules with the detector's agent version in the query.
        Assert.Equal("GET /api/modules/plugins/detection-rules?agentVersion=1.2.3-beta", panel.Requests[0].Request);
        // The report's detections object is keyed by plugin name.
        var report = JsonDocument.Parse(panel.Requests[1].Body!).RootElement.GetProperty("detections");
        Assert.Equal("package", report.GetProperty("pkg").GetProperty("matchMethod").GetString());
    }

    [Fact]
    public async Task Known_host_services_report_package_and_unit_state()
    {
        var runner = new FakeProcessRunner
        {
            Answer = r => (r.FileName, r.Arguments.Last()) switch
            {
                ("dpkg-query", "openssh-server") => new ProcessRunResult(0, "ii ", "", false),
                ("dpkg-query", _) => new ProcessRunResult(1, "", "no packages found", false),
                ("systemctl", "ssh.service") => new ProcessRunResult(0, "LoadState=loaded\nActiveState=active\n", "", false),
                _ => new ProcessRunResult(0, "LoadState=not-found\nActiveState=inactive\n", "", false),
            },
        };

        var found = await new HostServiceDetector(runner).DetectAsync(CancellationToken.None);

        // Exactly two results in this order; nginx, not installed, has no unit and is not active.
        Assert.Equal(
            [new DetectedHostService("openssh-server", true, "ssh.service", true), new DetectedHostService("nginx", false, null, false)],
            found);
    }
}
