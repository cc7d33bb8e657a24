using System.Security;
using System.Text;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Plain bridge networking. Renders a libvirt <c>&lt;interface type='bridge'&gt;</c> attached to the
/// host bridge named by <c>Network.Bridge</c>, plus a netplan-style cloud-init network-config from
/// <c>Network.IpMode</c>/<c>IpCidr</c>/<c>Gateway</c>.
/// </summary>
internal sealed class BridgeNetworkProvider : IGuestNetworkProvider
{
    /// <summary>
    /// Returns a single-line element with no indentation or trailing newline; the domain builders
    /// add both. With no MAC given, libvirt assigns one.
    /// </summary>
    public string BuildInterfaceXml(GuestNetworkInput network)
    {
        var sb = new StringBuilder();
        sb.Append("<interface type='bridge'>");
        sb.Append("<source bridge='").Append(SecurityElement.Escape(network.Bridge)).Append("'/>");
        if (!string.IsNullOrWhiteSpace(network.Mac))
        {
            sb.Append("<mac address='").Append(SecurityElement.Escape(network.Mac)).Append("'/>");
        }

        sb.Append("<model type='virtio'/>");
        sb.Append("</interface>");
        return sb.ToString();
    }

    /// <summary>
    /// Delegates so guest network-config comes from one renderer whichever path calls it.
    /// </summary>
    public string BuildCloudInitNetworkConfig(VmCreateInput input) => CloudInitBuilder.BuildNetworkConfig(input);
}
