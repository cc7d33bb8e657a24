using System.Security;
using System.Text;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Renders a libvirt <c>&lt;domain type='lxc'&gt;</c> document for an LXC system container. The rootfs
/// is bound at its host path (libvirt's <c>&lt;filesystem type='mount'&gt;</c> binds the
/// existing host dir). Network reuses the same <see cref="IGuestNetworkProvider"/> bridge as KVM.
/// No <c>&lt;idmap&gt;</c> is rendered.
/// </summary>
internal static class LxcConfigBuilder
{
    public static string Build(VmCreateInput input, string rootfsPath, string interfaceXml)
    {
        // <memory> is specified in KiB.
        long memoryKib = input.MemoryMib * 1024L;

        var sb = new StringBuilder();
        sb.Append("<domain type='lxc'>\n");
        sb.Append("  <name>").Append(SecurityElement.Escape(input.Name)).Append("</name>\n");
        sb.Append("  <memory unit='KiB'>").Append(memoryKib).Append("</memory>\n");
        sb.Append("  <currentMemory unit='KiB'>").Append(memoryKib).Append("</currentMemory>\n");
        sb.Append("  <vcpu placement='static'>").Append(input.Vcpus).Append("</vcpu>\n");
        // The exe type runs /sbin/init from inside the rootfs, so the rootfs directory needs one
        // for start to succeed.
        sb.Append("  <os>\n    <type arch='x86_64'>exe</type>\n    <init>/sbin/init</init>\n  </os>\n");
        sb.Append("  <devices>\n");

        // Rootfs bind-mount at host path.
        sb.Append("    <filesystem type='mount'>\n");
        sb.Append("      <source dir='").Append(SecurityElement.Escape(rootfsPath)).Append("'/>\n");
        // Target '/' makes the bound host directory the container's root.
        sb.Append("      <target dir='/'/>\n");
        sb.Append("    </filesystem>\n");

        // Guest NIC.
        sb.Append("    ").Append(interfaceXml).Append('\n');

        // Expose a pty for virsh console.
        sb.Append("    <console type='pty'/>\n");
        sb.Append("  </devices>\n");
        sb.Append("</domain>\n");
        return sb.ToString();
    }
}
