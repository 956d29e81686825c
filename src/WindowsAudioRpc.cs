/*
 * The audio operation's component state for status: it needs Windows build 20348 or later, the
 * same check WindowsComponentStatus.Snapshot makes before a probe has answered.
 */
using System.Text.Json.Nodes;

namespace Cage.GuestClipboard;

internal static class WindowsAudioRpc
{
    internal static JsonObject ComponentStatus()
    {
        bool installed = Environment.OSVersion.Version.Build >= 20348;
        return new() { ["installed"] = installed, ["ready"] = installed, ["reason"] = installed ? "" : "audio_components_missing" };
    }
}
