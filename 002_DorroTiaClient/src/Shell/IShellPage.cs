/*
 * Defines a shell page: it is attached to a host, refreshed, shown with an optional argument,
 * hidden, and tested against scopes.
 */
using System.Windows;
using DorroTia.Client.Visual;

namespace DorroTia.Client.Shell;

public interface IShellPage
{
    void Attach(IShellHost host);
    void Refresh();
    void Shown(string? argument);
    void Hidden();
    (Point, double)? Stage { get; }
    bool Shows(string scope);
}
