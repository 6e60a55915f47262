/*
 * Builds the list of executable paths a library item can be launched with, and reports whether
 * that search was complete. The saved launch path is tried first. Only if it yields nothing does
 * the method wait for any pending installation refresh, inspect the game, refresh discovery and
 * recognition, and then scan each install root for recognized gameplay files and hinted relative
 * executables. Every candidate goes through one filter that normalizes, checks and deduplicates
 * it.
 */
using DorroTia.Client.Contracts;
using DorroTia.Client.Product.Discovery;
using DorroTia.Client.Product.Recognition;
using DorroTia.Client.Product.Services;
using System.IO;
using System.Text.Json;

namespace DorroTia.Client.Core;

public sealed partial class ShellController
{
    public async Task<(IReadOnlyList<string> Choices, bool Complete)>
        ReadLaunchChoicesAsync(string candidateId, bool chooseAgain)
    {
        // The list and the flag are captured by both the local Add and the lambda, so anything
        // collected before a failure is still returned.
        var result = new List<string>();
        var complete = true;
        var outcome = await RunAsync("library",
            async () =>
            {
                var item = FindLibrary(candidateId);
                if (item is null)
                {
                    return OpResult.Done;
                }
                var budget = new DiscoveryBudget(CancellationToken.None);
                // Keeps a path only if it ends in .exe in any case, exists as a file, and is not
                // already listed, compared case-insensitively. A reparse or type rejection drops
                // it silently, while an IO or access error also clears the complete flag.
                void Add(string? value)
                {
                    try
                    {
                        var path = DiscoveryPath.Normalize(value!);
                        if (path.EndsWith(".exe",
                            StringComparison.OrdinalIgnoreCase) &&
                            env.DiscoveryFiles.Exists(path,
                                directory: false,
                                budget) &&
                            !result.Contains(path,
                                StringComparer.OrdinalIgnoreCase))
                        {
                            result.Add(path);
                        }
                    }
                    catch (InvalidDataException exception) when
                        (exception.Message == "REPARSE_OR_TYPE_REJECTED")
                    {
                    }
                    catch (Exception exception) when
                        (exception is IOException or
                        UnauthorizedAccessException)
                    {
                        complete = false;
                    }
                }
                // When chooseAgain is true the saved path is ignored, so the full scan always
                // runs.
                if (!chooseAgain && item.LaunchExecutablePath is { } selected)
                {
                    Add(selected);
                }
                // A saved path that passes the filter ends the search early and skips all
                // discovery work.
                if (result.Count > 0)
                {
                    return OpResult.Done;
                }
                if (installationRefresh is { } refresh)
                {
                    await refresh;
                    await Resume;
                }
                var candidate = await env.Local
                    .InspectProcessGameAsync(
                        candidateId,
                        CancellationToken.None);
                await Resume;
                await EnsureCurrentRuleBodiesAsync(candidate.GameId);
                AcceptInstallationCandidate(candidate);
                var discoveryReport = await RefreshDiscoveryAsync(
                    force: false);
                await Resume;
                await RefreshFullRecognitionCatalogAsync(discoveryReport);
                // Incomplete installation facts make the whole answer incomplete, even if paths
                // were found.
                complete &= installationFactsComplete;
                foreach (var root in InstallChoices(candidateId))
                {
                    if (recognition.HasDefinition(candidate.GameId))
                    {
                        var report = await Task.Run(() =>
                            recognition.FindGameplayFiles(
                                candidate.GameId,
                                root,
                                env.DiscoveryFiles,
                                CancellationToken.None));
                        await Resume;
                        // A partial or canceled gameplay report clears the complete flag, but any
                        // paths it holds are still added.
                        complete &= !report.Partial && !report.Canceled;
                        foreach (var value in report.Paths)
                        {
                            Add(value);
                        }
                    }
                    foreach (var hinted in candidate.DiscoveryHints
                        ?.RelativeExecutables ?? [])
                    {
                        try
                        {
                            // A hint that cannot be joined to the root throws
                            // InvalidDataException, and only that hint is skipped.
                            Add(DiscoveryPath.Child(root, hinted));
                        }
                        catch (InvalidDataException)
                        {
                        }
                    }
                }
                return OpResult.Done;
            }, "ReadLaunchChoicesAsync");
        // For example, a saved path that exists and a successful run give ([that path], true). Any
        // failed run returns whatever was collected, with complete set to false.
        return (result, complete && outcome.Succeeded);
    }
}
