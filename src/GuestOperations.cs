/*
 * Keeps a registry of optional guest operations, keyed by a fixed set of allowed names, and hands
 * a connection's stream to the matching handler. Each name can be registered only once. The
 * built-in names stream, status, import and export are refused. Each handler receives the stream,
 * a cancellation token and the session availability check.
 */
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;
internal static class GuestOperations
{
    internal static readonly HashSet<string> Names = new(StringComparer.Ordinal) { "stream","status","import","export","terminal","cli","browser","desktop","attachments","audio","resources","diagnostics","versions","safety","project-mount","network-stream","network-settings" };
    private static readonly Dictionary<string,Func<Stream,CancellationToken,Func<bool>,Task>> handlers = new(StringComparer.Ordinal);
    internal static void Register(string name,Func<Stream,CancellationToken,Func<bool>,Task> handler) { if(!Names.Contains(name) || name is "stream" or "status" or "import" or "export" || !handlers.TryAdd(name,handler)) throw new InvalidOperationException("guest_operation_registration_invalid"); }
    internal static string[] Capabilities()
    {
        // "clipboard" always comes first, followed by the registered names in ordinal sort order.
        var values = new List<string>{"clipboard"};
        values.AddRange(handlers.Keys.Order());
        return values.ToArray();
    }
    internal static Task Run(string name,Stream stream,CancellationToken token)
    {
        if(!handlers.TryGetValue(name,out var handler)) throw new InvalidOperationException("guest_operation_unavailable");
        return handler(stream,token,SessionGuard.Available);
    }
}
