/*
 * An immutable record holding a selection string and a return-home flag.
 */
namespace DorroTia.Client.Shell;

public sealed record RoutePickerResult(string Selection, bool ReturnHome);
