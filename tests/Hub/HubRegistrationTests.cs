using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MelnoLia.Agent.Abstractions;
using MelnoLia.Agent.Core;
using MelnoLia.Agent.Core.Hosting;
using MelnoLia.Agent.Core.Plugins;
using MelnoLia.Agent.Hub;
using MelnoLia.Agent.Hub.Dispatch;

namespace MelnoLia.Agent.Tests.Hub;

public sealed class HubRegistrationTests
{
    [Fact]
    public async Task An_unenrolled_agent_resolves_the_hub_link_and_stops_with_not_enrolled()
    {
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings());
        builder.Services.AddSingleton<IEventBus, EventBus>();
        builder.Services.AddSingleton<PluginRegistry>();
        builder.Services.AddConfiguredServices(builder.Configuration);
        builder.Services.AddMelnoLiaAgentHub(builder.Configuration);
        using var host = builder.Build();

        Assert.Equal(2, host.Services.GetServices<IHostedService>().Count());
        Assert.Same(host.Services.GetRequiredService<JobRunRegistry>(), host.Services.GetRequiredService<IActiveJobCounter>());
        var client = host.Services.GetRequiredService<AgentHubClient>();
        await Assert.ThrowsAsync<AgentNotEnrolledException>(() => client.StartAsync(CancellationToken.None));
    }
}
