/*
 * Keeps measured outer MTU values per owner and network fingerprint, with separate up and down
 * values, in a JSON file that is loaded lazily and guarded by one lock. A caller builds a
 * fingerprint with NetworkKey, passes it to Begin, and then reads and saves through the returned
 * Lease. Each lease remembers the owner's generation at the time it was issued. Clear raises that
 * generation and deletes the owner's entries, so leases issued earlier stop reading or writing.
 * NetworkProfileId enumerates COM connections to find the connected network id for an adapter,
 * which becomes part of the fingerprint.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.Traffic;

internal sealed class MtuCache
{
    /// <summary>
    /// Writes go to this path plus ".pending" first, and that file is then moved over this one.
    /// </summary>
    private readonly string path;
    /// <summary>
    /// Null until Load runs. Keys are the owner, a newline, then the network key. Only touched
    /// while holding gate.
    /// </summary>
    private Dictionary<string, Pair>? entries;
    private readonly object gate = new();
    /// <summary>
    /// Kept in memory only, so every owner starts at generation 0 in each process; an owner that is
    /// missing reads as 0.
    /// </summary>
    private readonly Dictionary<string, long> generations = new(StringComparer.Ordinal);

    internal MtuCache(string path) => this.path = path;

    internal static MtuCache Shared { get; } = new(Path.Combine(DorroTiaProductPaths.DataRoot
        , "AccessMtuCache.json"));

    private void Load()
    {
        // Loads once; after that the in-memory dictionary is used, and later changes made to the
        // file by others are not seen.
        if (entries != null) return;

        try
        {
            // A file whose JSON is the literal null deserializes to null and is replaced by an
            // empty dictionary.
            entries = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, Pair>>(File.ReadAllText(path)) ?? new()
                : new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException)
        {
            // An unreadable or corrupt file starts an empty cache, which the next successful write
            // overwrites.
            entries = new();
            LogFailure("MTU_CACHE_READ_FAILED", error);
        }
    }

    /// <summary>
    /// The caller must hold gate and must have called Load, since entries is serialized as it is.
    /// </summary>
    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The full content goes to a side file that is then moved over the target, so the
            // target is replaced in one step rather than rewritten in place.
            var pending = path + ".pending";
            File.WriteAllText(pending, JsonSerializer.Serialize(entries));
            File.Move(pending, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Write failures are only logged; the in-memory entries keep the new value.
            LogFailure("MTU_CACHE_WRITE_FAILED", error);
        }
    }

    internal Lease? Begin(string owner, string? network)
    {
        // Without a network fingerprint there is no lease, so the caller works without the cache.
        if (network is null) return null;
        lock (gate)
        {
            Load();
            // For example, owner "a" and a network key "x\ny" give the key "a\nx\ny". The lease
            // keeps the current generation so it can later notice a Clear.
            return new(this, owner, owner + "\n" + network
                , generations.GetValueOrDefault(owner));
        }
    }

    internal void Clear(string owner)
    {
        lock (gate)
        {
            Load();
            // Raising the generation invalidates every lease issued earlier for this owner, even
            // when no entries exist.
            generations[owner] = generations.GetValueOrDefault(owner) + 1;
            // ToArray takes a snapshot so removal does not alter the sequence being enumerated.
            // The trailing newline keeps owner "a" from matching keys of owner "ab".
            foreach (var stale in entries!.Keys.Where(key => key.StartsWith(owner + "\n"
                , StringComparison.Ordinal)).ToArray())
            {
                entries.Remove(stale);
            }
            // This repeats Persist's side-file write but outside any catch, so IO errors here
            // reach the caller of Clear.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var pending = path + ".pending";
            File.WriteAllText(pending, JsonSerializer.Serialize(entries));
            File.Move(pending, path, overwrite: true);
        }
    }

    /// <summary>
    /// Any change in adapter, network profile, local address, prefix length, interface MTU or
    /// gateways yields a different key, and so a different cache slot. It returns null when no
    /// adapter is found, the adapter id is not a GUID, there is no profile or IPv4 MTU, or one of
    /// the caught exceptions occurs.
    /// </summary>
    internal static string? NetworkKey(string origin, System.Net.IPAddress entry
        , int port, string peer)
    {
        try
        {
            // The local IPv4 address the OS would route from to reach entry, and its adapter.
            var (local, adapter, properties, address) =
                NetworkPathSource.RouteTo(new System.Net.IPEndPoint(entry, port));
            if (adapter is not null)
            {
                if (!Guid.TryParse(adapter.Id, out var adapterId)) return null;
                var profile = NetworkProfileId(adapterId);
                if (profile is null || properties!.GetIPv4Properties()?.Mtu is not { } mtu)
                    return null;
                // Gateways are sorted so the order the OS reports them in does not change the key.
                return string.Join("\n", [
                    origin, entry.ToString(), port.ToString(), peer, adapter.Id, profile,
                    local.ToString(), address!.PrefixLength.ToString(), mtu.ToString()
                    , string.Join(",", properties.GatewayAddresses.Select(
                        a => a.Address.ToString()).Order())]);
            }
        }
        catch (Exception error) when (error is System.Net.Sockets.SocketException
            or System.Net.NetworkInformation.NetworkInformationException
            or InvalidOperationException)
        {
            LogFailure("MTU_CACHE_NETWORK_UNAVAILABLE", error);
        }
        return null;
    }

    /// <summary>
    /// Windows only. Returns the id of the first enumerated connection that is on this adapter and
    /// connected, formatted as "D". Any failing HRESULT is logged with its stage and gives null.
    /// </summary>
    private static string? NetworkProfileId(Guid adapterId)
    {
        if (!OperatingSystem.IsWindows()) return null;
        object? manager = null;
        INlmConnections? connections = null;
        // Updated before each call so a logged failure names the step that failed.
        var stage = "CreateManager";
        bool Succeeded(int hresult)
        {
            // A negative HRESULT is a COM failure code.
            if (hresult >= 0) return true;
            ServiceRuntimeLog.Error(
                $"MTU_CACHE_NETWORK_PROFILE_UNAVAILABLE stage={stage} hresult=0x{hresult:X8}");
            return false;
        }
        try
        {
            var managerType = Type.GetTypeFromCLSID(new Guid(
                "DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            if (managerType is null) return null;
            manager = Activator.CreateInstance(managerType)!;
            stage = "GetNetworkConnections";
            if (!Succeeded(((INlmManager)manager).GetNetworkConnections(out connections)))
                return null;
            while (true)
            {
                stage = "NextConnection";
                INlmConnection? connection = null;
                INlmNetwork? network = null;
                try
                {
                    // Fetches one connection per call. A fetched count of 0 ends the enumeration,
                    // and the method then returns null after the loop.
                    if (!Succeeded(connections.Next(1, out connection, out var fetched)))
                        return null;
                    if (fetched == 0) break;
                    stage = "GetAdapterId";
                    if (!Succeeded(connection.GetAdapterId(out var candidateAdapterId)))
                        return null;
                    // The continue still runs the finally, so each skipped connection is released.
                    if (candidateAdapterId != adapterId) continue;
                    stage = "IsConnected";
                    if (!Succeeded(connection.IsConnected(out var connected))) return null;
                    if (!connected) continue;
                    stage = "GetNetwork";
                    if (!Succeeded(connection.GetNetwork(out network))) return null;
                    stage = "GetNetworkId";
                    if (!Succeeded(network.GetNetworkId(out var profileId))) return null;
                    // An empty GUID is treated as having no profile.
                    return profileId == Guid.Empty ? null : profileId.ToString("D");
                }
                finally
                {
                    ReleaseComObject(network);
                    ReleaseComObject(connection);
                }
            }
        }
        catch (Exception error) when (error
            is COMException
            or ArgumentException
            or InvalidCastException
            or UnauthorizedAccessException
            or System.Reflection.TargetInvocationException)
        {
            LogFailure("MTU_CACHE_NETWORK_PROFILE_UNAVAILABLE stage=" + stage, error);
        }
        finally
        {
            // The enumerator and manager are released on every exit path, including early returns
            // inside the loop.
            if (connections != null && Marshal.IsComObject(connections))
                Marshal.ReleaseComObject(connections);
            if (manager != null && Marshal.IsComObject(manager))
                Marshal.ReleaseComObject(manager);
        }
        return null;
    }

    private static void LogFailure(string operation, Exception error)
    {
        // Activator.CreateInstance wraps failures in TargetInvocationException, so the inner
        // exception is logged to report the real type and HRESULT.
        if (error is System.Reflection.TargetInvocationException reflected
            && reflected.InnerException is not null)
        {
            error = reflected.InnerException;
        }
        ServiceRuntimeLog.Error(
            $"{operation} exception={error.GetType().FullName} hresult=0x{error.HResult:X8}");
    }

    internal static void ReleaseComObject(object? value)
    {
        if (value != null && Marshal.IsComObject(value)) Marshal.ReleaseComObject(value);
    }

    /// <summary>
    /// Bound to one cache key and to the owner's generation captured in Begin.
    /// </summary>
    internal sealed class Lease : IMtuCacheLease
    {
        private MtuCache store;
        private string owner;
        private string key;
        private long generation;

        public Lease(MtuCache store, string owner, string key, long generation)
        {
            this.store = store;
            this.owner = owner;
            this.key = key;
            this.generation = generation;
        }

        /// <summary>
        /// Becomes false once Clear has run for this owner after the lease was issued. Read and
        /// Save call it while already holding gate, which is fine because C# locks are reentrant.
        /// </summary>
        internal bool IsCurrent
        {
            get
            {
                lock (store.gate)
                {
                    return store.generations.GetValueOrDefault(owner) == generation;
                }
            }
        }

        public MtuCachedDirection? Read(byte direction)
        {
            lock (store.gate)
            {
                // entries is non-null here because Begin already called Load.
                if (!IsCurrent || !store.entries!.TryGetValue(key, out var pair)) return null;
                // Direction 1 reads Up, and any other value reads Down.
                return direction == 1 ? pair.Up : pair.Down;
            }
        }

        public void Save(byte direction, int outer, DateTimeOffset at)
        {
            lock (store.gate)
            {
                if (!IsCurrent) return;
                // A missing key starts with both directions empty. Using with replaces one
                // direction and keeps the other.
                var pair = store.entries!.GetValueOrDefault(key) ?? new(null, null);
                store.entries[key] = direction == 1
                    ? pair with { Up = new(outer, at) } : pair with { Down = new(outer, at) };
                // Every save rewrites the whole file.
                store.Persist();
            }
        }
    }

    private sealed record Pair(MtuCachedDirection? Up, MtuCachedDirection? Down);


    /// <summary>
    /// Declaration order sets the vtable slots, so members not called here are still declared to
    /// keep later ones at the right position.
    /// </summary>
    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")
        , InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INlmManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetNetworks(int flags);
        INlmNetwork GetNetwork(Guid id);
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, and Succeeded checks it.
        /// </summary>
        [PreserveSig] int GetNetworkConnections(out INlmConnections connections);
    }

    [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")
        , InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INlmNetwork
    {
        [return: MarshalAs(UnmanagedType.BStr)] string GetName();
        void SetName([MarshalAs(UnmanagedType.BStr)] string name);
        [return: MarshalAs(UnmanagedType.BStr)] string GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
        [PreserveSig] int GetNetworkId(out Guid id);
    }

    [ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B")
        , InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INlmConnection
    {
        [PreserveSig] int GetNetwork(out INlmNetwork network);
        [return: MarshalAs(UnmanagedType.VariantBool)] bool IsConnectedToInternet();
        [PreserveSig] int IsConnected(
            [MarshalAs(UnmanagedType.VariantBool)] out bool connected);
        int GetConnectivity();
        Guid GetConnectionId();
        [PreserveSig] int GetAdapterId(out Guid id);
    }

    [ComImport, Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B")
        , InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INlmConnections
    {
        [return: MarshalAs(UnmanagedType.Interface)] object GetEnumerator();
        [PreserveSig] int Next(
            uint count
            , [MarshalAs(UnmanagedType.Interface)] out INlmConnection connection
            , out uint fetched);
    }
}
