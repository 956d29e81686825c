/*
 * One native input action: a key (a virtual key, or a UTF-16 unit typed as unicode), a mouse
 * button (the remote mask bit 1, 2 or 4 for left, middle and right) or a wheel turn (wheel units,
 * 120 a notch, vertical or horizontal). Up marks a release; a held stroke is matched by everything
 * but Up, so `stroke with{Up=true}` releases what stroke pressed.
 */
namespace Cage.GuestClipboard;

internal readonly record struct InputStroke(InputStroke.Kinds Kind,ushort Code,int Amount,bool Up,bool Unicode)
{
    internal enum Kinds{Key,Button,Wheel}
    internal static InputStroke Key(ushort code,bool up,bool unicode)=>new(Kinds.Key,code,0,up,unicode);
    internal static InputStroke Button(int bit,bool up)=>new(Kinds.Button,(ushort)bit,0,up,false);
    /// <summary>
    /// Code 1 marks the horizontal wheel. A wheel turn is never held.
    /// </summary>
    internal static InputStroke Wheel(int amount,bool horizontal)=>new(Kinds.Wheel,(ushort)(horizontal?1:0),amount,false,false);
}
