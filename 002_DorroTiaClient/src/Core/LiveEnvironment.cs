/*
 * Builds the live service set for the client shell: a named-pipe local service whose line metrics
 * feed the network observer, and file-backed stores under the user directory. When the access
 * profile loads, it also adds an account client, a workflow API, a protected sign-in store and a
 * rule-update client. If the profile fails to load, those members stay unset and a code explains
 * why. The constructor starts a background client-version check and, on Windows, counts network
 * change events into a revision number. DisposeAsync unhooks those events and disposes the owned
 * services.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Security.Cryptography;
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Services;
using DorroTia.Rules.Core;


namespace DorroTia.Client.Core;

/// <summary>Real environment wiring.</summary>
public sealed class LiveEnvironment : IShellEnvironment, IAsyncDisposable
{
 private readonly DorroTia.Client.Product.Services.UserAccountClient? accountClient;
 private long localNetworkRevision;
 /// <summary>
 /// Replaced as a whole array and read with Volatile in each discovery scan, so a scan sees either
 /// the old array or the new one.
 /// </summary>
 private string[] rulePackageFamilies = [];
 public DorroTia.Client.Product.Services.IClientStartupRegistration ClientStartup { get; } = new DorroTia.Client.Product.Services.WindowsClientStartupRegistration();
 public Func<DateTimeOffset> Clock { get; } = static () => DateTimeOffset.UtcNow;

 public LiveEnvironment(string? userDirectory = null, string? interfaceDirectory = null, DorroTia.Client.Product.Services.NamedPipeClientService? pipe = null)
 {
  // Records and sign-ins use the shared interface directory when one is given; everything else
  // uses this local directory.
  string localDirectory = userDirectory ?? AccessProfile.UserDirectory;
  CurrentImagesDirectory = Path.Combine(localDirectory, "current-images");
  string sharedDirectory = interfaceDirectory ?? localDirectory;
  Local = new PipeLocalService(pipe ?? new DorroTia.Client.Product.Services.NamedPipeClientService());
  // The cast holds because Local was assigned a PipeLocalService on the previous line.
  Network = new ProbingNetworkObserver(line: ((PipeLocalService)Local).LineMetrics);
  AccountStateStore = new FileUserAccountStateStore(Path.Combine(localDirectory, "email-account-recovery"));
  ManualApplications = new FileManualApplicationStore(localDirectory);
  Records = new FileLocalRecordStore(sharedDirectory);
  // In-memory fallback, replaced by the protected store below only if the profile loads.
  SignIns = new MemorySignInStore();
  DiscoveryFiles = new WindowsDiscoveryFileSystem();
  // Creates a fresh discovery over the current rule package families on every call, so
  // SetRulePackageFamilies takes effect on the next scan.
  DiscoveryScan = cancellationToken => new InstalledGameDiscovery(new WindowsDiscoverySource(Volatile.Read(in rulePackageFamilies)), DiscoveryFiles).Scan(cancellationToken);
  try
  {
   AccessProfile profile = AccessProfile.Load();
   accountClient = profile.OpenAccount();
   AccountOrigin = new Uri(profile.Origin);
   SignIns = new ProtectedSignInStore(sharedDirectory, profile.Origin);
   AccountApi = new UserAccountWorkflowApi(accountClient);
   // An update-client failure is swallowed on its own, which leaves Media null while the account
   // side stays usable.
   try { Media = profile.OpenUpdates(); }
   catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
    or System.Text.Json.JsonException or CryptographicException or ArgumentException) { }
  }
  catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
   or System.Text.Json.JsonException or CryptographicException or ArgumentException)
  {
   // A missing profile file or directory reads as not configured. Any other listed failure, such
   // as malformed JSON or a cryptographic error, reads as invalid configuration.
   AccountUnavailableCode = exception is FileNotFoundException or DirectoryNotFoundException
    ? "ENDPOINT_NOT_CONFIGURED" : "ENDPOINT_CONFIGURATION_INVALID";
  }
  // Starts after the profile block so accountClient is already set. The method returns an empty
  // snapshot instead of faulting for all but out-of-memory and stack-overflow errors.
  StartupClientVersion = ReadStartupClientVersionAsync();
  if (OperatingSystem.IsWindows())
  {
   try
   {
    NetworkChange.NetworkAddressChanged += LocalAddressChanged;
    NetworkChange.NetworkAvailabilityChanged += LocalAvailabilityChanged;
   }
   catch { NetworkChange.NetworkAddressChanged -= LocalAddressChanged; NetworkChange.NetworkAvailabilityChanged -= LocalAvailabilityChanged; throw; }
  }
 }

 public Task<ClientVersionSnapshot> StartupClientVersion { get; }
 private async Task<ClientVersionSnapshot> ReadStartupClientVersionAsync()
 {
  if (accountClient is null) { return new(); }
  try
  {
   string current = typeof(LiveEnvironment).Assembly.GetName().Version!.ToString(3);
   // Caps the server request at ten seconds; the cancellation lands in the catch below.
   using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(10));
   return await accountClient.ReadClientVersionAsync(current, deadline.Token).ConfigureAwait(false);
  }
  catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
  {
   Console.Error.WriteLine(exception);
   return new();
  }
 }
 /// <summary>
 /// The counter only grows, so two reads of LocalNetworkRevision that differ mean at least one
 /// change happened between them.
 /// </summary>
 private void LocalAddressChanged(object? sender, EventArgs args) => Interlocked.Increment(ref localNetworkRevision);
 private void LocalAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args) => Interlocked.Increment(ref localNetworkRevision);
 public ILocalService Local { get; }
 public IGameRuleClient Media { get; }
 public string CurrentImagesDirectory { get; }
 public void SetRulePackageFamilies(IReadOnlyList<string> families)
 {
  // Copies the list so later changes by the caller never reach a running scan.
  Volatile.Write(ref rulePackageFamilies, families.ToArray());
 }
 public DorroTia.Client.Product.Services.IUserAccountWorkflowApi? AccountApi { get; }
 public string? AccountUnavailableCode { get; }
 public Uri? AccountOrigin { get; }
 public DorroTia.Client.Product.Services.IUserAccountStateStore AccountStateStore { get; }
 public IManualApplicationStore ManualApplications { get; }
 public ILocalRecordStore Records { get; }
 public ISignInStore SignIns { get; }
 public INetworkObserver Network { get; }
 public long LocalNetworkRevision => Volatile.Read(in localNetworkRevision);
 public Task<string> LookupClientCountryAsync(CancellationToken cancellationToken) => ClientCountryLookup.LookupAsync(cancellationToken);
 public Func<CancellationToken, DiscoveryReport> DiscoveryScan { get; }
 public IDiscoveryFileSystem DiscoveryFiles { get; }
 public IGameLauncher GameLauncher { get; } = new ProcessGameLauncher();
 public string TransportPassword(string password) => password;
 public IAccountAuthority CreateAuthority(DorroTia.Client.Product.Services.UserLoginSession login, DorroTia.Client.Product.Services.UserAccountView account)
  => new LiveAccountAuthority(accountClient ?? throw new InvalidOperationException("ENDPOINT_NOT_CONFIGURED"), login, account);

 public async ValueTask DisposeAsync()
 {
  // Unhooks the process-wide NetworkChange events first, then disposes each owned service,
  // awaiting the pipe-backed local service last.
  if (OperatingSystem.IsWindows()) { NetworkChange.NetworkAddressChanged -= LocalAddressChanged; NetworkChange.NetworkAvailabilityChanged -= LocalAvailabilityChanged; }
  (Media as IDisposable)?.Dispose();
  accountClient?.Dispose();
  Network.Dispose();
  await Local.DisposeAsync().ConfigureAwait(false);
 }
}
