/*
 * Turns a traffic-policy response into an account admission, and derives a hashed Windows device
 * identity for registration. CurrentAdmission checks the response against the caller's session and
 * requires an enforced status. An enabled policy becomes an admission keyed by a hash of the API
 * origin and the account. Read first asks the Windows Runtime system-identification objects for a
 * publisher-scoped ID, and on one of the caught exception kinds falls back to the SMBIOS system
 * UUID; both values pass through Hash.
 */
using System;

namespace DorroTia.Client.Product.Services;

/// <summary>
/// Wire shape of the policy response; the JSON names are snake_case and every property is marked
/// required.
/// </summary>
internal sealed record UserTrafficPolicyResponse
{
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public required int Version { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public required string Status { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("session_id")]
    public required string SessionId { get; init; }
    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public required bool Enabled { get; init; }
    /// <summary>
    /// Kept as a string and parsed to ulong only when an admission is built, so a non-numeric value
    /// fails in CurrentAdmission, not during deserialization.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("bits_per_second")]
    public required string BitsPerSecond { get; init; }

    /// <summary>
    /// Returns a fixed placeholder, so formatting the record as a string shows none of its session
    /// or rate values.
    /// </summary>
    public override string ToString() => "[internal response]";
}

internal static class UserTrafficPolicyClient
{
    /// <summary>
    /// Passes whether the response's session id equals the expected one to UserWire.Check.
    /// </summary>
    internal static void Validate(UserTrafficPolicyResponse value, string sessionId)
    {
        UserWire.Check(value.SessionId == sessionId);
    }

    /// <summary>
    /// Returns null for a missing or disabled policy, and otherwise an admission for the given
    /// session. The session and status checks run before the Enabled test, so a disabled response
    /// is still checked.
    /// </summary>
    internal static DorroTia.Client.Contracts.AccountTrafficAdmission? CurrentAdmission(
        UserTrafficPolicyResponse? policy, UserAccountClient api, string accountId, string sessionId)
    {
        if (policy is null) return null;
        Validate(policy, sessionId);
        UserWire.Check(policy.Status == "ENFORCED");
        if (!policy.Enabled) return null;
        string identity = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(api.ProductApiOrigin + "\0" + accountId))).ToLowerInvariant();
        return new()
        {
            SessionId = sessionId,
            BudgetIdentity = identity,
            BitsPerSecond = UInt(policy.BitsPerSecond)
        };
    }

    /// <summary>
    /// Invariant-culture integer parse: surrounding whitespace and a sign are accepted, a negative
    /// value throws OverflowException, and non-digits throw FormatException.
    /// </summary>
    private static ulong UInt(string value) => ulong.Parse(
        value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Id is always a hex digest produced by Hash; Source names the path that produced it.
/// </summary>
public sealed record RegistrationDeviceIdentity(
    string Id,
    string Source);

public static class WindowsRegistrationDeviceIdentity
{
    [System.Runtime.InteropServices.DllImport(
        "combase.dll", EntryPoint = "RoInitialize")]
    private static extern int RoInitialize(uint type);

    [System.Runtime.InteropServices.DllImport(
        "combase.dll", EntryPoint = "RoUninitialize")]
    private static extern void RoUninitialize();

    [System.Runtime.InteropServices.DllImport(
        "combase.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        EntryPoint = "WindowsCreateString")]
    private static extern int WindowsCreateString(
        string source, int length, out nint value);

    [System.Runtime.InteropServices.DllImport(
        "combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(nint value);

    [System.Runtime.InteropServices.DllImport(
        "combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(
        nint name, ref System.Guid iid, out nint factory);

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint id, [System.Runtime.InteropServices.Out] byte[]? buffer,
        uint size);

    /// <summary>
    /// Tries the system-identification path, then SMBIOS. A non-Windows OS, or both paths giving no
    /// identity, ends in REGISTRATION_DEVICE_UNAVAILABLE.
    /// </summary>
    public static RegistrationDeviceIdentity Read()
    {
        if (!System.OperatingSystem.IsWindows())
            throw new UserApiException(
                "REGISTRATION_DEVICE_UNAVAILABLE",
                false, false);
        // Only COM, missing-DLL, missing-entry-point and invalid-operation failures fall through
        // to SMBIOS; other exception types reach the caller.
        try { return ReadPublisherIdentity(); }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException or
                  DllNotFoundException or
                  EntryPointNotFoundException or
                  InvalidOperationException)
        { }
        try
        {
            const uint provider = 0x5253_4D42;
            // The first call, with a null buffer and size 0, returns the byte count needed; 0
            // skips parsing and leads to the final throw.
            uint required = GetSystemFirmwareTable(
                provider, 0, null, 0);
            if (required > 0)
            {
                // The checked cast throws OverflowException for a size above int.MaxValue, and the
                // catch below swallows it.
                var table = new byte[checked((int)required)];
                uint read = GetSystemFirmwareTable(
                    provider, 0, table, required);
                // The second call's count must be nonzero and within the buffer before parsing; a
                // table with no usable UUID also falls through to the throw.
                if (read > 0 && read <= required &&
                    SmbiosUuid(table.AsSpan(0, (int)read)) is { } uuid)
                    return new(Hash(
                        "smbios-uuid", uuid), "SMBIOS");
            }
        }
        catch (Exception ex) when (
            ex is DllNotFoundException or
                  EntryPointNotFoundException or
                  OverflowException)
        { }
        throw new UserApiException(
            "REGISTRATION_DEVICE_UNAVAILABLE",
            false, false);
    }

    /// <summary>
    /// Puts a fixed namespace and the source label before the value, so the same value from
    /// different sources gives different digests.
    /// </summary>
    internal static string Hash(string source, string value)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return System.Convert.ToHexString(sha.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes(
                "game-route-lab:registration-device:v1:windows:" +
                source + ":" + value))).ToLowerInvariant();
    }

    /// <summary>
    /// Walks the raw firmware table, whose 8-byte header holds the payload length as a
    /// little-endian uint32 at offset 4. Returns null for a truncated table, a malformed structure,
    /// an end marker, or a UUID of all 0x00 or all 0xFF bytes.
    /// </summary>
    internal static string? SmbiosUuid(System.ReadOnlySpan<byte> table)
    {
        if (table.Length < 8) return null;
        ulong length = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(table[4..]);
        // Comparing in ulong against Length - 8, which cannot go negative here, keeps the slice in
        // bounds without int overflow.
        if (length > (ulong)table.Length - 8) return null;
        var payload = table.Slice(8, (int)length);
        for (int i = 0; i + 4 <= payload.Length; i += 2)
        {
            int type = payload[i];
            int size = payload[i + 1];
            // A structure's second byte is its formatted-area size; below 4, or reaching past the
            // payload end, stops the parse.
            if (size < 4 || size > payload.Length - i) return null;
            // Type 1 needs at least 24 bytes to hold the 16 UUID bytes at offset 8; the size check
            // above guarantees the slice fits.
            if (type == 1 && size >= 24)
            {
                var uuid = payload.Slice(i + 8, 16);
                bool zero = true;
                bool ones = true;
                foreach (byte b in uuid)
                {
                    zero &= b == 0;
                    ones &= b == byte.MaxValue;
                }
                // The bytes are hex-encoded in table order, not rearranged into GUID text form.
                return zero || ones
                    ? null
                    : System.Convert.ToHexString(uuid).ToLowerInvariant();
            }
            if (type == 127) return null;
            i += size;
            // Skips the string set up to the first of two zero bytes, and the loop's i += 2 lands
            // on the next structure. For example, a 24-byte structure followed by 'A',0,0 stops at
            // 25 and resumes at 27; with no strings (0,0) it resumes at 26.
            while (i + 1 < payload.Length &&
                   (payload[i] != 0 || payload[i + 1] != 0)) i++;
        }
        return null;
    }

    /// <summary>
    /// Walks the system-identification COM objects through raw vtable slots, copies the publisher
    /// ID bytes and hashes them; the finally block releases each pointer and string that was
    /// obtained.
    /// </summary>
    private static RegistrationDeviceIdentity ReadPublisherIdentity()
    {
        int initialized = RoInitialize(1);
        // Success codes and one specific failure code continue; any other failure HRESULT is
        // thrown.
        if (initialized < 0 && initialized != unchecked((int)0x80010106))
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(initialized);
        nint className = System.IntPtr.Zero;
        nint statics = System.IntPtr.Zero;
        nint identification = System.IntPtr.Zero;
        nint identifier = System.IntPtr.Zero;
        nint buffer = System.IntPtr.Zero;
        try
        {
            const string name = "Windows.System.Profile.SystemIdentification";
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                WindowsCreateString(name, name.Length, out className));
            // IID_ISystemIdentificationStatics.
            var staticsIid = new System.Guid(
                "5581f42a-d3df-4d93-a37d-c41a616c6d01");
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                RoGetActivationFactory(
                    className, ref staticsIid, out statics));
            // GetSystemIdForPublisher.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                Method<GetPointer>(statics, 6)(
                    statics, out identification));
            // A zero value here aborts with InvalidOperationException; nonzero values choose the
            // Source label below.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                Method<GetNumber>(identification, 7)(
                    identification, out uint publisherSourceValue));
            if (publisherSourceValue == 0)
                throw new InvalidOperationException(
                    "System identification is unavailable.");
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                Method<GetPointer>(identification, 6)(
                    identification, out identifier));
            // Byte length of the identifier data; zero aborts, otherwise it sizes the managed
            // copy.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                Method<GetNumber>(identifier, 7)(
                    identifier, out uint publisherLength));
            if (publisherLength == 0)
                throw new InvalidOperationException(
                    "System identification is empty.");
            var bufferIid = new System.Guid(
                "905a0fef-bc53-11df-8c49-001e4fc686da");
            // The byte pointer comes from a second interface queried on the identifier object and
            // is read through its slot 3.
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                System.Runtime.InteropServices.Marshal.QueryInterface(
                    identifier, in bufferIid, out buffer));
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(
                Method<GetPointer>(buffer, 3)(
                    buffer, out nint bytes));
            var material = new byte[checked((int)publisherLength)];
            System.Runtime.InteropServices.Marshal.Copy(
                bytes, material, 0, material.Length);
            string id = Hash("system-identification",
                System.Convert.ToHexString(material).ToLowerInvariant());
            string source = publisherSourceValue switch
            {
                1 => "TPM",
                2 => "UEFI",
                3 => "Registry",
                _ => "SystemIdentification"
            };
            return new(id, source);
        }
        finally
        {
            // Releases in reverse order of acquisition; handles still zero were never obtained and
            // are skipped.
            if (buffer != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.Release(buffer);
            if (identifier != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.Release(identifier);
            if (identification != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.Release(identification);
            if (statics != System.IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.Release(statics);
            if (className != System.IntPtr.Zero)
                WindowsDeleteString(className);
            // Uninitializes only when RoInitialize returned a success code, so the tolerated
            // failure code is never paired with RoUninitialize.
            if (initialized >= 0)
                RoUninitialize();
        }
    }

    /// <summary>
    /// Reads the object's first pointer as its vtable; slot N lies N pointer-widths in, so slot 6
    /// is at byte 48 on 64-bit.
    /// </summary>
    private static T Method<T>(nint instance, int slot)
        where T : System.Delegate
    {
        nint vtable = System.Runtime.InteropServices.Marshal.ReadIntPtr(instance);
        nint function = System.Runtime.InteropServices.Marshal
            .ReadIntPtr(vtable, slot * System.IntPtr.Size);
        return System.Runtime.InteropServices.Marshal
            .GetDelegateForFunctionPointer<T>(function);
    }

    /// <summary>
    /// Both delegates take the interface pointer as their first argument and return an HRESULT.
    /// </summary>
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(
        System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate int GetNumber(nint self, out uint value);

    [System.Runtime.InteropServices.UnmanagedFunctionPointer(
        System.Runtime.InteropServices.CallingConvention.StdCall)]
    private delegate int GetPointer(nint self, out nint value);
}
