/*
 * The desktop window operation's component state for status: it needs Windows.Graphics.Capture,
 * which GallebexGraphicsCapture uses to read the window.
 */
using System.Text.Json.Nodes;
using Windows.Graphics.Capture;

namespace Cage.GuestClipboard;

internal static class GallebexWindowRpc
{
    internal static JsonObject ComponentStatus()
    {
        bool installed = GraphicsCaptureSession.IsSupported();
        return new() { ["installed"] = installed, ["ready"] = installed, ["reason"] = installed ? "" : "desktop_graphics_capture_unavailable" };
    }
}
