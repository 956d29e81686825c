/*
 * Sends native keyboard and mouse input into the GUI session through SendInput, one lease per
 * connection. Emit runs the caller's check and sends the strokes under the coordinator's gate, so
 * one lease's sequence is never interleaved with another's, and records what stays pressed.
 * Releases go out later without that check, only while the predicate of the lease's last Emit
 * allows them; otherwise what the lease held is forgotten. Closing a lease releases all it holds.
 */
using System.Runtime.InteropServices;
namespace Cage.GuestClipboard;

internal static class NativeGuestInput
{
    static readonly NativeInputCoordinator coordinator=new();
    [DllImport("user32.dll",SetLastError=true)] static extern uint SendInput(uint count,Input[] inputs,int size);
    [DllImport("user32.dll")] static extern uint MapVirtualKeyW(uint code,uint type);
    const uint INPUT_MOUSE=0,INPUT_KEYBOARD=1,KEYEVENTF_EXTENDEDKEY=1,KEYEVENTF_KEYUP=2,KEYEVENTF_UNICODE=4,MOUSEEVENTF_WHEEL=0x800,MOUSEEVENTF_HWHEEL=0x1000;

    internal static NativeInputCoordinator.Lease OpenLease()=>coordinator.Open();
    internal static void CloseLease(NativeInputCoordinator.Lease lease){lock(coordinator.Gate){try{ResetLease(lease);}finally{coordinator.Close(lease);}}}
    /// <summary>
    /// Releases every key and button the lease still holds and forgets its keysyms.
    /// </summary>
    internal static void ResetLease(NativeInputCoordinator.Lease lease)
    {lock(coordinator.Gate){lease.Symbols.Clear();Release(lease,coordinator.Releases(lease));}}
    internal static void Emit(NativeInputCoordinator.Lease lease,InputStroke[] strokes,Action validate,Func<bool> releaseAllowed)
    {
        lock(coordinator.Gate)
        {
            if(lease.Closed)throw new InvalidOperationException("input_lease_closed");
            validate();lease.ReleaseAllowed=releaseAllowed;Send(lease,strokes);
        }
    }
    /// <summary>
    /// Releases those of strokes, pressed or not, that the lease holds; the rest are ignored.
    /// </summary>
    internal static void ReleaseInputs(NativeInputCoordinator.Lease lease,InputStroke[] strokes)
    {lock(coordinator.Gate)Release(lease,coordinator.Releases(lease,strokes));}
    internal static int PressedButtons(NativeInputCoordinator.Lease lease)=>coordinator.Buttons(lease);
    internal static bool PressedKey(int key)=>coordinator.Pressed(key);
    static void Release(NativeInputCoordinator.Lease lease,InputStroke[] releases)
    {
        if(releases.Length==0)return;
        if(lease.ReleaseAllowed())Send(lease,releases);
        else foreach(var release in releases)coordinator.Record(lease,release);
    }
    /// <summary>
    /// Records the strokes SendInput accepted, then fails if it did not accept them all.
    /// </summary>
    static void Send(NativeInputCoordinator.Lease lease,InputStroke[] strokes)
    {
        if(strokes.Length==0)return;
        var inputs=strokes.Select(Native).ToArray();
        uint sent=SendInput((uint)inputs.Length,inputs,Marshal.SizeOf<Input>());
        for(int i=0;i<sent&&i<strokes.Length;i++)coordinator.Record(lease,strokes[i]);
        if(sent!=inputs.Length)throw new InvalidDataException("browser_input_failed");
    }
    static Input Native(InputStroke stroke)
    {
        var input=new Input();
        switch(stroke.Kind)
        {
            case InputStroke.Kinds.Key when stroke.Unicode:
                input.Type=INPUT_KEYBOARD;input.Data.Keyboard=new(){Scan=stroke.Code,Flags=KEYEVENTF_UNICODE|(stroke.Up?KEYEVENTF_KEYUP:0)};break;
            case InputStroke.Kinds.Key:
                // Navigation keys and the Windows keys sit on the extended part of the keyboard.
                bool extended=stroke.Code is>=33 and<=40 or 45 or 46 or 91 or 92;
                input.Type=INPUT_KEYBOARD;input.Data.Keyboard=new(){Key=stroke.Code,Scan=(ushort)MapVirtualKeyW(stroke.Code,0),Flags=(extended?KEYEVENTF_EXTENDEDKEY:0)|(stroke.Up?KEYEVENTF_KEYUP:0)};break;
            case InputStroke.Kinds.Button:
                // MOUSEEVENTF down flags: left 0x2, right 0x8, middle 0x20; each up flag is twice its down flag.
                uint down=stroke.Code switch{1=>0x2,2=>0x20,4=>0x8,_=>throw new InvalidDataException("browser_input_invalid")};
                input.Type=INPUT_MOUSE;input.Data.Mouse=new(){Flags=stroke.Up?down*2:down};break;
            default:
                input.Type=INPUT_MOUSE;input.Data.Mouse=new(){Data=stroke.Amount,Flags=stroke.Code==1?MOUSEEVENTF_HWHEEL:MOUSEEVENTF_WHEEL};break;
        }
        return input;
    }
    [StructLayout(LayoutKind.Sequential)] struct Input{public uint Type;public InputData Data;}
    [StructLayout(LayoutKind.Explicit)] struct InputData{[FieldOffset(0)]public MouseInput Mouse;[FieldOffset(0)]public KeyboardInput Keyboard;}
    [StructLayout(LayoutKind.Sequential)] struct MouseInput{public int X,Y,Data;public uint Flags,Time;public nint Extra;}
    [StructLayout(LayoutKind.Sequential)] struct KeyboardInput{public ushort Key,Scan;public uint Flags,Time;public nint Extra;}
}
