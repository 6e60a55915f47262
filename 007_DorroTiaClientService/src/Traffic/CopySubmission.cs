/*
 * Bundles a submission's evidence with its copy failure and attempt flag.
 */
namespace DorroTia.Client.Service.Traffic;

internal readonly record struct CopySubmission(
    SubmissionEvidence Evidence,
    CopyFailure Failure=CopyFailure.None,
    bool Attempted=true);
