/*
 * The terminal operation's shell: the system Windows PowerShell, at the path WindowsSystemSettings
 * also starts it from.
 */
namespace Cage.GuestClipboard;

internal static class TerminalRpc
{
    internal static string PowerShellPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"System32\WindowsPowerShell\v1.0\powershell.exe");
}
