/*
 * Produces the three text files of a NoCloud cloud-init seed from one create request: meta-data
 * and user-data from the guest name and its optional cloud-init section, and a version 2
 * network-config for a single interface named eth0. Each method builds its output line by line in
 * a StringBuilder with '\n' endings and keeps no state, so the three can be called in any order.
 */
using System.Text;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Renders a NoCloud-style seed: <c>meta-data</c> + <c>user-data</c> to drop into a
/// genisoimage/xorriso/cloud-localds iso, and a <c>network-config</c> v2 payload for guest NICs.
/// </summary>
internal static class CloudInitBuilder
{
    public static string BuildMetaData(VmCreateInput input)
    {
        // The hostname falls back to input.Name when CloudInit is null or its Hostname is null or
        // empty; for example, Name "web1" with no CloudInit section gives both instance-id and
        // local-hostname as "web1".
        var hostname = string.IsNullOrEmpty(input.CloudInit?.Hostname) ? input.Name : input.CloudInit!.Hostname!;
        var sb = new StringBuilder();
        sb.Append("instance-id: ").Append(input.Name).Append('\n');
        sb.Append("local-hostname: ").Append(hostname).Append('\n');
        return sb.ToString();
    }

    public static string BuildUserData(VmCreateInput input)
    {
        // Uses the same fallback as BuildMetaData, so both documents name the same host.
        var hostname = string.IsNullOrEmpty(input.CloudInit?.Hostname) ? input.Name : input.CloudInit!.Hostname!;
        var sb = new StringBuilder();
        sb.Append("#cloud-config\n");
        sb.Append("hostname: ").Append(hostname).Append('\n');
        sb.Append("manage_etc_hosts: true\n");

        // A null CloudInit section and a null key list both become an empty array, and then no
        // ssh_authorized_keys block is written.
        var ssh = input.CloudInit?.SshAuthorizedKeys ?? Array.Empty<string>();
        if (ssh.Length > 0)
        {
            sb.Append("ssh_authorized_keys:\n");
            foreach (var key in ssh)
            {
                sb.Append("  - ").Append(key).Append('\n');
            }
        }

        if (!string.IsNullOrWhiteSpace(input.CloudInit?.UserDataExtra))
        {
            // The extra user-data is appended as given after the generated keys. Its trailing
            // newlines are trimmed and one is added back, so the document always ends with exactly
            // one newline.
            sb.Append(input.CloudInit!.UserDataExtra!.TrimEnd('\n')).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Netplan-style <c>network-config</c> v2 for the guest's first NIC.</summary>
    public static string BuildNetworkConfig(VmCreateInput input)
    {
        var net = input.Network;
        var sb = new StringBuilder();
        sb.Append("version: 2\n");
        sb.Append("ethernets:\n");
        sb.Append("  eth0:\n");
        if (!string.IsNullOrWhiteSpace(net.Mac))
        {
            sb.Append("    match:\n      macaddress: ").Append(net.Mac).Append('\n');
        }

        // Only an IpMode of "static", in any letter case, writes a fixed address. Any other value,
        // including null, falls through to DHCP.
        if (string.Equals(net.IpMode, "static", StringComparison.OrdinalIgnoreCase))
        {
            sb.Append("    dhcp4: false\n");
            sb.Append("    addresses:\n      - ").Append(net.IpCidr).Append('\n');
            if (!string.IsNullOrWhiteSpace(net.Gateway))
            {
                sb.Append("    gateway4: ").Append(net.Gateway).Append('\n');
            }

            // The nameservers block is written only when at least one entry is present. A null
            // list counts as empty.
            var ns = net.Nameservers ?? Array.Empty<string>();
            if (ns.Length > 0)
            {
                sb.Append("    nameservers:\n      addresses:\n");
                foreach (var n in ns)
                {
                    sb.Append("        - ").Append(n).Append('\n');
                }
            }
        }
        else
        {
            sb.Append("    dhcp4: true\n");
        }

        return sb.ToString();
    }
}
