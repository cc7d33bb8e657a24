using MelnoLia.Agent.Core.Processes;

namespace MelnoLia.Agent.Plugins.Virt;

/// <summary>
/// Body of <c>virt.vm.create</c> and <c>virt.ct.create</c>: the guest's size, the base image (or
/// template) and storage handle of its disk, its network and its cloud-init data.
/// </summary>
internal sealed record VmCreateInput(
    string Name,
    int MemoryMib,
    int Vcpus,
    int DiskGib,
    string ImageOrTemplate,
    string StorageHandle,
    GuestNetworkInput Network,
    CloudInitInput? CloudInit = null);

/// <summary>The cloud-init part of <see cref="VmCreateInput"/>.</summary>
internal sealed record CloudInitInput(string? Hostname = null, string[]? SshAuthorizedKeys = null, string? UserDataExtra = null);

/// <summary>
/// The guest NIC: host bridge, optional MAC, and <c>IpMode</c> "static" (with <c>IpCidr</c>,
/// <c>Gateway</c>, <c>Nameservers</c>) or anything else for DHCP.
/// </summary>
internal sealed record GuestNetworkInput(
    string Bridge,
    string? Mac = null,
    string? IpMode = null,
    string? IpCidr = null,
    string? Gateway = null,
    string[]? Nameservers = null);

/// <summary>Body of the jobs that only name a guest.</summary>
internal sealed record NameInput(string Name);

/// <summary>Body of the stop jobs: <c>Force</c> destroys, otherwise the guest is asked to shut down.</summary>
internal sealed record StopInput(string Name, bool Force = false);

/// <summary>
/// A guest disk as its storage provider made it: the provider's name, the storage handle, the
/// resolved path (or network volume name) and whether it is a network disk.
/// </summary>
internal sealed record VolumeHandle(string ProviderName, string StorageHandle, string ResolvedPath, bool IsNetworkDisk);

/// <summary>Renders a guest's NIC for the domain XML and its cloud-init network-config.</summary>
internal interface IGuestNetworkProvider
{
    string BuildInterfaceXml(GuestNetworkInput network);

    string BuildCloudInitNetworkConfig(VmCreateInput input);
}

/// <summary>Makes and removes guest disks; <see cref="Name"/> is the provider a <see cref="VolumeHandle"/> names.</summary>
internal interface IGuestStorageProvider
{
    string Name { get; }

    Task<VolumeHandle> EnsureGuestDiskAsync(VmCreateInput input, CancellationToken cancellationToken);

    Task RemoveGuestDiskAsync(VolumeHandle handle, CancellationToken cancellationToken);
}

/// <summary>One libvirt connection (a URI): domain lifecycle, queries and the cloud-init seed iso.</summary>
internal interface ILibvirtConnection
{
    string ConnectUri { get; }

    Task DefineAsync(string domainXml, IProgress<string> progress, CancellationToken ct);

    Task StartAsync(string name, IProgress<string> progress, CancellationToken ct);

    Task ShutdownAsync(string name, IProgress<string> progress, CancellationToken ct);

    Task DestroyAsync(string name, IProgress<string> progress, CancellationToken ct);

    Task UndefineAsync(string name, IProgress<string> progress, CancellationToken ct);

    Task<string?> GetStateAsync(string name, CancellationToken ct);

    Task<string?> GetDomainUuidAsync(string name, CancellationToken ct);

    Task<IReadOnlyList<string>> ListDefinedAsync(CancellationToken ct);

    Task BuildSeedIsoAsync(
        string seedIsoPath,
        string metaData,
        string userData,
        string networkConfig,
        IProgress<string> progress,
        CancellationToken ct);
}

/// <summary>What every virt handler shares: both connections, storage, network, runner and folders.</summary>
internal sealed record VirtDeps(
    ILibvirtConnection VmConnection,
    ILibvirtConnection CtConnection,
    IGuestStorageProvider Storage,
    IGuestNetworkProvider Network,
    IReadOnlyList<IGuestStorageProvider> StorageProviders,
    IProcessRunner Runner,
    string SeedDir,
    string CtRootDir);
