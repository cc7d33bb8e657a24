/*
 * Writes the full KVM domain definition as text in a single pass. The machine is a fixed q35
 * x86_64 guest with a host-passthrough CPU, the guest volume as vda, the cloud-init seed ISO as a
 * read-only SATA cdrom, the caller's interface XML and a pty serial console. Values taken from the
 * input and the volume are XML-escaped, but interfaceXml is inserted as it is given.
 */
using System.Security;
using System.Text;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Renders a libvirt <c>&lt;domain type='kvm'&gt;</c> document. Memory is converted MiB→KiB per the
/// libvirt <c>memory</c> contract. Disk source type/attrs come from the resolved <see cref="VolumeHandle"/>
/// (file vs network), so this renderer is storage-agnostic.
/// </summary>
internal static class DomainXmlBuilder
{
    public static string Build(VmCreateInput input, VolumeHandle disk, string interfaceXml, string seedIsoPath)
    {
        // <memory> is specified in KiB.
        long memoryKib = input.MemoryMib * 1024L;

        var sb = new StringBuilder();
        sb.Append("<domain type='kvm'>\n");
        sb.Append("  <name>").Append(SecurityElement.Escape(input.Name)).Append("</name>\n");
        // memory and currentMemory get the same value, so the guest starts with its full
        // allocation. For example, 2048 MiB becomes 2097152 KiB, computed in long arithmetic.
        sb.Append("  <memory unit='KiB'>").Append(memoryKib).Append("</memory>\n");
        sb.Append("  <currentMemory unit='KiB'>").Append(memoryKib).Append("</currentMemory>\n");
        sb.Append("  <vcpu placement='static'>").Append(input.Vcpus).Append("</vcpu>\n");
        sb.Append("  <os>\n    <type arch='x86_64' machine='q35'>hvm</type>\n    <boot dev='hd'/>\n  </os>\n");
        sb.Append("  <features>\n    <acpi/>\n    <apic/>\n  </features>\n");
        sb.Append("  <cpu mode='host-passthrough'/>\n");
        sb.Append("  <devices>\n");

        // Data disk.
        sb.Append("    <disk type='").Append(disk.IsNetworkDisk ? "network" : "file").Append("' device='disk'>\n");
        // The qcow2 driver type is written for both file and network disks.
        sb.Append("      <driver name='qemu' type='qcow2'/>\n");
        if (disk.IsNetworkDisk)
        {
            // For a network disk the resolved path is used as the rbd image name rather than as a
            // file path.
            sb.Append("      <source protocol='rbd' name='").Append(SecurityElement.Escape(disk.ResolvedPath)).Append("'/>\n");
        }
        else
        {
            sb.Append("      <source file='").Append(SecurityElement.Escape(disk.ResolvedPath)).Append("'/>\n");
        }

        sb.Append("      <target dev='vda' bus='virtio'/>\n");
        sb.Append("    </disk>\n");

        // cloud-init seed cdrom.
        sb.Append("    <disk type='file' device='cdrom'>\n");
        sb.Append("      <driver name='qemu' type='raw'/>\n");
        sb.Append("      <source file='").Append(SecurityElement.Escape(seedIsoPath)).Append("'/>\n");
        // The seed is attached as sda on the SATA bus and marked read-only, so it does not take
        // the virtio vda name used by the data disk.
        sb.Append("      <target dev='sda' bus='sata'/>\n      <readonly/>\n    </disk>\n");

        // Guest NIC.
        sb.Append("    ").Append(interfaceXml).Append('\n');

        // Serial console.
        sb.Append("    <serial type='pty'><target port='0'/></serial>\n");
        sb.Append("    <console type='pty'><target type='serial' port='0'/></console>\n");
        sb.Append("  </devices>\n");
        sb.Append("</domain>\n");
        return sb.ToString();
    }
}
