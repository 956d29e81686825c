/*
 * Bookkeeping behind NativeGuestInput. Every connection that sends native input holds a Lease;
 * the coordinator records, per lease, the keys and buttons that its strokes pressed and have not
 * released, in press order, so a lease can let go of exactly what it holds and a closed lease
 * holds nothing. Gate is the one lock that serializes input across leases. Leases are compared by
 * reference.
 */
namespace Cage.GuestClipboard;

internal sealed class NativeInputCoordinator
{
    internal sealed class Lease
    {
        /// <summary>
        /// The strokes each held keysym pressed, so its key-up releases the same ones.
        /// </summary>
        internal Dictionary<uint,InputStroke[]> Symbols{get;}=new();
        internal readonly List<InputStroke> Held=[];
        /// <summary>
        /// Set by each Emit: whether releasing later, without the emit's checks, is still safe.
        /// </summary>
        internal Func<bool> ReleaseAllowed=()=>true;
        internal bool Closed;
    }
    internal readonly object Gate=new();
    readonly HashSet<Lease> leases=[];

    internal Lease Open(){var lease=new Lease();lock(Gate)leases.Add(lease);return lease;}
    internal void Close(Lease lease){lock(Gate){leases.Remove(lease);lease.Closed=true;lease.Held.Clear();lease.Symbols.Clear();}}
    /// <summary>
    /// Applies one sent stroke: a press is held once however often it repeats, a release drops
    /// the matching press, and a wheel turn changes nothing.
    /// </summary>
    internal void Record(Lease lease,InputStroke stroke)
    {
        lock(Gate)
        {
            if(stroke.Kind==InputStroke.Kinds.Wheel)return;
            var press=stroke with{Up=false};
            if(stroke.Up)lease.Held.Remove(press);else if(!lease.Held.Contains(press))lease.Held.Add(press);
        }
    }
    /// <summary>
    /// The releases for those of strokes that the lease holds, in the order given.
    /// </summary>
    internal InputStroke[] Releases(Lease lease,IEnumerable<InputStroke> strokes)
    {lock(Gate)return strokes.Select(stroke=>stroke with{Up=false}).Distinct().Where(lease.Held.Contains).Select(stroke=>stroke with{Up=true}).ToArray();}
    /// <summary>
    /// The releases for everything the lease holds, the latest press first.
    /// </summary>
    internal InputStroke[] Releases(Lease lease){lock(Gate)return Enumerable.Reverse(lease.Held).Select(stroke=>stroke with{Up=true}).ToArray();}
    internal int Buttons(Lease lease){lock(Gate)return lease.Held.Where(stroke=>stroke.Kind==InputStroke.Kinds.Button).Aggregate(0,(mask,stroke)=>mask|stroke.Code);}
    /// <summary>
    /// Whether any open lease holds the virtual key down.
    /// </summary>
    internal bool Pressed(int key){lock(Gate)return leases.Any(lease=>lease.Held.Contains(InputStroke.Key((ushort)key,false,false)));}
}
