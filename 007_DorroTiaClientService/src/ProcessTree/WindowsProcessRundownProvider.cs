/*
 * Builds a start observation for each running process visible on Windows, keyed by what the
 * identity resolver reports for its PID, so the pipeline can rebuild a target generation; off
 * Windows the list is empty. Parents are never linked here; only the resolver's parent PID hint is
 * passed.
 */
using System;
using System.Collections.Generic;

namespace DorroTia.Client.Service.ProcessTree
{
    public sealed class WindowsProcessRundownProvider : IProcessRundownProvider
    {
        private readonly IProcessIdentityResolver _identityResolver;

        public WindowsProcessRundownProvider(IProcessIdentityResolver? identityResolver = null)
        {
            _identityResolver = identityResolver ?? new NativeProcessIdentityResolver();
        }

        /// <summary>
        /// The list is built eagerly so that each Process object is disposed before the method
        /// returns.
        /// </summary>
        public IEnumerable<ProcessObservation> EnumerateRunningProcesses(uint targetGeneration)
        {
            var observations = new List<ProcessObservation>();
            if (!OperatingSystem.IsWindows())
                return observations;

            foreach (var proc in System.Diagnostics.Process.GetProcesses())
            {
                try
                {
                    uint pid = (uint)proc.Id;
                    if (pid == 0)
                        continue;

                    var evidence = _identityResolver.ResolveProcessIdentity(pid);
                    // Processes without a valid resolver key are skipped.
                    if (evidence.Key == null || !evidence.Key.Value.IsValid)
                        continue;

                    // True when the resolver supplied either image field; with no resolver name,
                    // the name falls back to ProcessName with ".exe" appended.
                    bool hasRichMetadata = !string.IsNullOrEmpty(evidence.ImageName) || !string.IsNullOrEmpty(evidence.ImagePath);

                    observations.Add(ProcessObservation.CreateStart(
                        targetGeneration,
                        evidence.Key.Value,
                        parentKey: null,
                        parentPidHint: evidence.ParentPidHint,
                        imageName: evidence.ImageName ?? (proc.ProcessName + ".exe"),
                        imagePath: evidence.ImagePath,
                        commandLine: null,
                        createTimeUtc: evidence.CreationTimeUtc,
                        hasResolverMetadata: hasRichMetadata,
                        parentQuerySucceeded: evidence.ParentQuerySucceeded
                    ));
                }
                catch
                {
                    // Ignore
                }
                finally
                {
                    // Runs on every iteration, including skips by continue and exceptions
                    // swallowed by the catch.
                    proc.Dispose();
                }
            }

            return observations;
        }
    }
}
