/*
 * Tests the press bookkeeping of NativeInputCoordinator leases and how BrowserWindowCapture treats
 * release input. A and Shift are key strokes for virtual keys 65 and 16. They are compared by
 * value, so "with { Up = true }" gives the matching release.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Cage.GuestClipboard.Tests;

public class InputTests
{
    static readonly InputStroke A = InputStroke.Key(65, false, false), Shift = InputStroke.Key(16, false, false);

    [Fact]
    public void LeaseHoldsEachPressOnceUntilReleased()
    {
        var coordinator = new NativeInputCoordinator();
        var lease = coordinator.Open();
        // The second A is held only once, and the wheel stroke is not held at all.
        foreach (var stroke in new[] { Shift, A, A, InputStroke.Button(1, false), InputStroke.Button(4, false), InputStroke.Wheel(120, false) })
            coordinator.Record(lease, stroke);
        Assert.Equal([Shift, A, InputStroke.Button(1, false), InputStroke.Button(4, false)], lease.Held);
        // Buttons 1 and 4 are held, giving 5 as their bitwise OR.
        Assert.Equal(5, coordinator.Buttons(lease));
        Assert.True(coordinator.Pressed(65));
        // Of the strokes given, only A is held, so its release comes back once. Key 66 was never
        // pressed and yields nothing.
        Assert.Equal([A with { Up = true }], coordinator.Releases(lease, [A, A, InputStroke.Key(66, false, false)]));
        // With no list, every held stroke comes back as a release, latest first. They stay
        // recorded: Pressed(16) is true until the lease closes.
        Assert.Equal([InputStroke.Button(4, true), InputStroke.Button(1, true), A with { Up = true }, Shift with { Up = true }], coordinator.Releases(lease));
        coordinator.Record(lease, A with { Up = true });
        Assert.False(coordinator.Pressed(65));
        Assert.True(coordinator.Pressed(16));
        coordinator.Close(lease);
        Assert.True(lease.Closed);
        Assert.Empty(lease.Held);
        Assert.False(coordinator.Pressed(16));
    }

    // Input as it arrives from the host, parsed from the connection's line.
    static JsonObject Wire(string line) => JsonNode.Parse(line)!.AsObject();

    [Fact]
    public void BrowserReleaseHandlesKeyUpsAndHeldButtonsOnly()
    {
        var lease = BrowserWindowCapture.OpenLease();
        try
        {
            // Symbols maps keysym 65 to the strokes it pressed, and a key up for it clears the
            // entry.
            lease.Symbols[65u] = [A];
            Assert.True(BrowserWindowCapture.ReleaseInput(lease, Wire("""{"kind":"key","down":false,"keysym":65}""")));
            Assert.Empty(lease.Symbols);
            // A key up for a keysym with no entry still counts as handled. A key down and a
            // pointer event do not.
            Assert.True(BrowserWindowCapture.ReleaseInput(lease, Wire("""{"kind":"key","down":false,"keysym":66}""")));
            Assert.False(BrowserWindowCapture.ReleaseInput(lease, Wire("""{"kind":"key","down":true,"keysym":65}""")));
            Assert.False(BrowserWindowCapture.ReleaseInput(lease, Wire("""{"kind":"pointer","mask":0}""")));
        }
        finally { BrowserWindowCapture.CloseLease(lease); }
    }
}
