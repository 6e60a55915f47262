/*
 * An InvalidOperationException that also carries the ReplayReadStatus of a failed replay read.
 */
namespace DorroTia.Client.Product.GameAssistant;

internal sealed class ReplayReadException(
    ReplayReadStatus status, string message) : InvalidOperationException(message)
{
    internal ReplayReadStatus Status { get; } = status;
}
