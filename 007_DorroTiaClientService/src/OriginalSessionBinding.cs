/*
 * Records when the original session was created, compared by value.
 */
namespace DorroTia.Client.Service;

internal sealed record OriginalSessionBinding(
	string CreatedAt);
