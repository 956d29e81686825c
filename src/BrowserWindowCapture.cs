/*
 * Locates the single browser window behind a page that Node reports, pins its process and HWND,
 * and turns the page's native popups or ambiguously focused UI into PNG overlays for the remote
 * frame. Resolve is the hub: every entry point calls it to rebuild a View from a JSON proof and
 * derive a revision token. Decorate stores that view in shared state (last, publicTarget), which
 * HandleInput, SelectPane and Transition later compare against. Input is mapped from page
 * coordinates to screen pixels and emitted through NativeGuestInput leases, and the pinned window
 * is revalidated around each native action. FrameReply and Image keep one-entry caches so
 * unchanged frames and overlays are not re-encoded, and Close clears all of this state.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Cage.GuestClipboard;
/// <summary>
/// The static state here is shared by all callers. Decorate must have run for the current target
/// before HandleInputCore or SelectPane accept input, because both throw when last is null and
/// compare the input against last and publicTarget.
/// </summary>
internal static class BrowserWindowCapture
{
    // Leases serialize session input; Close resets every lease still open.
    internal static NativeInputCoordinator.Lease OpenLease()
    {var lease=NativeGuestInput.OpenLease();lock(browserLeases)browserLeases.Add(lease);return lease;}
    /// <summary>
    /// Removes the lease from the tracked set before closing it, so Close never resets a lease that
    /// is already closed.
    /// </summary>
    internal static void CloseLease(NativeInputCoordinator.Lease lease)
    {lock(browserLeases)browserLeases.Remove(lease);NativeGuestInput.CloseLease(lease);}
    /// <summary>
    /// Handles releases only. A key-up ends the keysym's held strokes and returns true even when
    /// that keysym held nothing. A mask-0 pointer event while buttons are held releases exactly the
    /// held ones; a held mask of 5 releases buttons 1 and 4. Any other input returns false. No view
    /// is resolved here, so a release still goes out after the browser target has changed.
    /// </summary>
    internal static bool ReleaseInput(NativeInputCoordinator.Lease lease,JsonObject input)
    {
        if(input["kind"]?.GetValue<string>()=="key"&&input["down"]?.GetValue<bool>()==false)
        {if(lease.Symbols.Remove(input["keysym"]?.GetValue<uint>()??0,out var strokes))NativeGuestInput.ReleaseInputs(lease,strokes);
        return true;}
        int buttons=NativeGuestInput.PressedButtons(lease);
        if(buttons!=0&&input["kind"]?.GetValue<string>()=="pointer"&&input["mask"]?.GetValue<int>()==0)
        {
            NativeGuestInput.ReleaseInputs(lease,new[]{1,2,4}.Where(bit=>(buttons&bit)!=0).Select(bit=>InputStroke.Button(bit,true)).ToArray());
            return true;
        }
        return false;
    }
    /// <summary>
    /// Returns false without touching focus when the resolved view has popups or ambiguous focus.
    /// Otherwise it brings the pinned window to the foreground and returns true, or throws if the
    /// window cannot be brought forward.
    /// </summary>
    internal static bool FocusRenderer(Process node,JsonObject proof)
    {
        View resolved=Resolve(node,proof);
        if(resolved.NativeUI)return false;
        Focus(resolved);
        return true;
    }
    /// <summary>
    /// Identity of a pinned browser window. Validate re-checks the process, its UTC start time and
    /// its executable path against the live process, so a reused PID or HWND is not taken for the
    /// pinned one.
    /// </summary>
    private sealed record Pin(Process Process,DateTime Started,string Executable,IntPtr Window);
    /// <summary>
    /// Bounds is the popup's whole window rectangle and Client is its client area, both in screen
    /// pixels; both are compared again while the popup is being captured.
    /// </summary>
    private sealed record Popup(IntPtr Window,Rectangle Bounds,Rectangle Client);
    /// <summary>
    /// Built by Resolve. Window, Client, Surface and the popup rectangles are screen pixels, while
    /// X, Y, Width and Height are the page-space area taken from the proof. NativeUI is set when
    /// any popup exists or focus is ambiguous, InlineUI is set only for ambiguous focus, and Token
    /// holds the revision hash.
    /// </summary>
    private sealed record View(Pin Pin,Rectangle Window,Rectangle Client,Rectangle Surface,Popup[] Popups,bool NativeUI,bool InlineUI,string NodeTarget,string Document,string ID,string Token,int X,int Y,int Width,int Height);
    /// <summary>
    /// Pixels is matched by array reference, not by content, so only a repeat call with the very
    /// same buffer hits the cache.
    /// </summary>
    private sealed record OverlayCache(byte[] Pixels,Rectangle Crop,Rectangle Destination,JsonObject Image);
    /// <summary>
    /// Admits one Decorate capture pass at a time.
    /// </summary>
    private static readonly SemaphoreSlim Captures=new(1,1);
    /// <summary>
    /// Keyed by the proof's windowId. Each Pin owns its Process object, which is disposed whenever
    /// the entry is dropped.
    /// </summary>
    private static readonly Dictionary<int,Pin> Windows=[];
    /// <summary>
    /// last is the view from the most recent Decorate or Transition. publicTarget is the token
    /// written into that frame, and input must quote it back.
    /// </summary>
    private static View? last;private static string publicTarget="";
    private static OverlayCache? cachedOverlay;
    /// <summary>
    /// A deep copy of the last frame body, kept without its sequence field.
    /// </summary>
    private static JsonObject? lastFrame;
    /// <summary>
    /// Uppercase hex SHA-256 of the serialized lastFrame.
    /// </summary>
    private static string lastSequence="";
    /// <summary>
    /// Leases handed out by OpenLease. The set itself is the lock object.
    /// </summary>
    private static readonly HashSet<NativeInputCoordinator.Lease> browserLeases=[];
    /// <summary>
    /// Requires SessionGuard to report availability and the Node process to be alive and in this
    /// process's session.
    /// </summary>
    private static void ValidateNode(Process node)
    {
        if(!SessionGuard.Available()||node.HasExited||node.SessionId!=Process.GetCurrentProcess().SessionId)
            throw new InvalidDataException("browser_target_changed");
    }
    /// <summary>
    /// Throws browser_target_changed unless the process is alive with the same UTC start time and
    /// main-module path, and the window is still visible, not minimized and owned by that PID.
    /// </summary>
    private static void Validate(Pin pin)
    {
        if(!SessionGuard.Available()||pin.Process.HasExited||pin.Process.StartTime.ToUniversalTime()!=pin.Started||
            !IsWindowVisible(pin.Window)||IsIconic(pin.Window)||GetWindowThreadProcessId(pin.Window,out uint processID)==0||
            processID!=(uint)pin.Process.Id||!string.Equals(pin.Process.MainModule?.FileName,pin.Executable,StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("browser_target_changed");
    }
    /// <summary>
    /// Finds the one browser process under node. It must be a direct child in the same session,
    /// started no earlier than node, running one of the listed executables and owned according to
    /// SessionGuard. Zero or several matches throw. The caller owns the returned Process.
    /// </summary>
    private static Process Chrome(Process node)
    {
        ValidateNode(node);
        string[] executables=[Path.Combine(AppContext.BaseDirectory,"chrome","chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Google","Chrome","Application","chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Google","Chrome","Application","chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"Microsoft","Edge","Application","msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Microsoft","Edge","Application","msedge.exe")];
        // Flag 2 requests a snapshot of processes. A handle value of -1 means the snapshot failed.
        IntPtr snapshot=CreateToolhelp32Snapshot(2,0);
        if(snapshot==new IntPtr(-1)) throw new InvalidDataException("browser_process_unavailable");
        var matches=new List<Process>();
        try
        {
            // Process32First requires Size to be set before the first call.
            ProcessEntry entry=new(){Size=(uint)Marshal.SizeOf<ProcessEntry>(),File=""};
            if(Process32First(snapshot,ref entry))
            {
                do
                {
                    if(entry.Parent!=(uint)node.Id)continue;Process? candidate=null;
                    // A child that exits or cannot be inspected throws, and it is skipped.
                    // candidate is set to null once it has been added, so the finally block
                    // disposes only the rejected processes.
                    try
                    {
                        candidate=Process.GetProcessById((int)entry.ID);
                        string? file=candidate.MainModule?.FileName;
                        if(candidate.SessionId!=node.SessionId||candidate.StartTime<node.StartTime||file==null||!executables.Contains(file,StringComparer.OrdinalIgnoreCase))continue;
                        if(!SessionGuard.OwnsProcess(candidate))continue;
                        matches.Add(candidate);candidate=null;
                    }
                    catch{}
                    finally{candidate?.Dispose();}
                }
                while(Process32Next(snapshot,ref entry));
            }
        }
        finally{CloseHandle(snapshot);}
        // Two matches fail the same way as none, and every match is disposed before the throw.
        if(matches.Count!=1)
        {
            foreach(Process process in matches)process.Dispose();
            throw new InvalidDataException("browser_process_unavailable");
        }
        return matches[0];
    }
    /// <summary>
    /// Returns the client area in screen coordinates. The size comes from GetClientRect, and the
    /// origin comes from mapping client point (0,0) to the screen.
    /// </summary>
    private static Rectangle Client(IntPtr window)
    {
        if(!GetClientRect(window,out Rect client))throw new InvalidDataException("browser_target_changed");
        Point location=new();
        if(!ClientToScreen(window,ref location))throw new InvalidDataException("browser_target_changed");
        return new(location.X,location.Y,client.Right-client.Left,client.Bottom-client.Top);
    }
    /// <summary>
    /// Returns the window class name, or empty when the name cannot be read, so class comparisons
    /// simply fail.
    /// </summary>
    private static string Class(IntPtr window)
    {
        StringBuilder name=new(128);
        return GetClassName(window,name,name.Capacity)>0?name.ToString():"";
    }
    /// <summary>
    /// Walks down the chain of child windows under the center of the client area, at most 32 levels
    /// deep, mapping the point into each parent's client coordinates. The screen rectangle of the
    /// deepest Chrome_RenderWidgetHostHWND on that path becomes the surface. A client at (0,0)
    /// sized 1600×900 is probed at (800,450).
    /// </summary>
    private static Rectangle RendererSurface(IntPtr window,Rectangle client)
    {
        Point point=new(){X=client.X+client.Width/2,Y=client.Y+client.Height/2};
        IntPtr parent=window;
        Rectangle surface=default;
        for(int i=0;i<32;i++)
        {
            Point local=point;
            if(!ScreenToClient(parent,ref local))throw new InvalidDataException("browser_target_changed");
            // Flag 1 skips invisible children. The walk stops when nothing, or only the parent
            // itself, lies under the point.
            IntPtr child=ChildWindowFromPointEx(parent,local,1);
            if(child==IntPtr.Zero||child==parent)break;
            // A child that is invisible or whose root (GetAncestor flag 2) is another window fails
            // the whole resolve, rather than measuring a window outside the pinned one.
            if(!IsWindowVisible(child)||GetAncestor(child,2)!=window)
                throw new InvalidDataException("browser_target_changed");
            if(Class(child)=="Chrome_RenderWidgetHostHWND"&&GetWindowRect(child,out Rect rect))surface=rect.Box;
            parent=child;
        }
        // When no render widget lies on the path, surface stays empty and this throws.
        if(surface.Width<1||surface.Height<1)throw new InvalidDataException("browser_capture_surface_unavailable");
        return surface;
    }
    /// <summary>
    /// Compares the window rectangle with the proof's bounds, first as given and then scaled by the
    /// window DPI over 96. It allows 12 pixels of difference in position and 24 in size. At 144 DPI
    /// a bounds left of 100 becomes 150, so a window at left 158 matches on the second pass.
    /// </summary>
    private static bool Matches(IntPtr window,JsonObject bounds)
    {
        if(!GetWindowRect(window,out Rect rect))return false;
        Rectangle actual=rect.Box;
        foreach(double scale in new[]{1,GetDpiForWindow(window)/96.0})
        {
            int left=(int)Math.Round((bounds["left"]?.GetValue<double>()??double.NaN)*scale);
            int top=(int)Math.Round((bounds["top"]?.GetValue<double>()??double.NaN)*scale);
            int width=(int)Math.Round((bounds["width"]?.GetValue<double>()??0)*scale);
            int height=(int)Math.Round((bounds["height"]?.GetValue<double>()??0)*scale);
            if(Math.Abs(actual.Left-left)<=12&&Math.Abs(actual.Top-top)<=12&&Math.Abs(actual.Width-width)<=24&&Math.Abs(actual.Height-height)<=24)return true;
        }
        return false;
    }
    /// <summary>
    /// Pins and measures the browser window named by the proof, then hashes everything that shapes
    /// the overlay into Token. A cached pin is reused only while it still validates and matches the
    /// bounds. When zero or several windows qualify, it throws rather than picking one.
    /// </summary>
    private static View Resolve(Process node,JsonObject proof)
    {
        ValidateNode(node);
        // Context -4 is per-monitor v2 DPI awareness, so every rectangle below is in physical
        // pixels. The previous context is restored in finally.
        IntPtr previousDpi=SetThreadDpiAwarenessContext(new IntPtr(-4));
        try
        {
        // Decorate and input may resolve on different threads, so the pins are used under their
        // own lock, as Close clears them.
        lock(Windows){
        JsonObject window=proof["window"] as JsonObject??throw new InvalidDataException("browser_window_proof_invalid");
        int windowID=window["windowId"]?.GetValue<int>()??0;
        JsonObject bounds=window["bounds"] as JsonObject??throw new InvalidDataException("browser_window_proof_invalid");
        Pin? pinned=null;
        // If the cached pin fails either check, the entry is removed and its process is disposed,
        // so the search below always starts with a fresh Process.
        if(Windows.TryGetValue(windowID,out Pin? current))
        {
            try{Validate(current);if(Matches(current.Window,bounds))pinned=current;else{Windows.Remove(windowID);current.Process.Dispose();}}
            catch{Windows.Remove(windowID);current.Process.Dispose();}
        }
        if(pinned is null)
        {
            Process process=Chrome(node);
            List<IntPtr> candidates=[];
            // Candidates are visible, unminimized top-level windows of that process, of class
            // Chrome_WidgetWin_1, with no owner (GetWindow command 4), whose rectangle matches the
            // bounds.
            EnumWindows((window,_)=>{
                if(GetWindowThreadProcessId(window,out uint processID)!=0&&processID==(uint)process.Id&&IsWindowVisible(window)&&!IsIconic(window)&&
                    GetWindow(window,4)==IntPtr.Zero&&Class(window)=="Chrome_WidgetWin_1"&&Matches(window,bounds))candidates.Add(window);
                return true;},IntPtr.Zero);
            IntPtr foreground=GetAncestor(GetForegroundWindow(),3);
            // When the proof says the document has focus and the foreground window's root owner is
            // among the candidates, that window wins, which settles a tie between windows of
            // matching size.
            if((proof["documentFocused"]?.GetValue<bool>()??false)&&candidates.Contains(foreground))candidates=[foreground];
            // On failure the process from Chrome is disposed here. On success the new Pin owns it.
            if(candidates.Count!=1){process.Dispose();throw new InvalidDataException("browser_window_unavailable");}
            pinned=new(process,process.StartTime.ToUniversalTime(),process.MainModule!.FileName!,candidates[0]);
            Windows[windowID]=pinned;
        }
        // Both a cached pin and a freshly found one are validated once more before they are
        // measured.
        Validate(pinned);
        if(!GetWindowRect(pinned.Window,out Rect frame))throw new InvalidDataException("browser_target_changed");
        Rectangle client=Client(pinned.Window);
        Rectangle surface=RendererSurface(pinned.Window,client);
        List<Popup> popups=[];
        // Popups are other top-level windows of the same process whose root owner (GetAncestor
        // flag 3) is the pinned window. Each must be visible, not minimized and have a non-empty
        // client area of at most 40,000,000 pixels. They are kept in enumeration order, which
        // Decorate reverses.
        EnumWindows((childWindow,_)=>{
            if(childWindow!=pinned.Window&&GetWindowThreadProcessId(childWindow,out uint processID)!=0&&processID==(uint)pinned.Process.Id&&
                GetAncestor(childWindow,3)==pinned.Window&&IsWindowVisible(childWindow)&&!IsIconic(childWindow)&&
                GetWindowRect(childWindow,out Rect bounds))
            {
                Rectangle popupClient=Client(childWindow);
                if(popupClient.Width>0&&popupClient.Height>0&&(long)popupClient.Width*popupClient.Height<=40000000)
                    popups.Add(new(childWindow,bounds.Box,popupClient));
            }
            return true;},IntPtr.Zero);
        uint threadID=GetWindowThreadProcessId(pinned.Window,out _);
        GuiThread info=new(){Size=(uint)Marshal.SizeOf<GuiThread>()};
        // Focus is ambiguous when the browser thread's focused window lies inside the pinned
        // window but is not the render widget, and the proof does not say the document is focused.
        bool ambiguousFocus=GetGUIThreadInfo(threadID,ref info)&&info.Focus!=IntPtr.Zero&&GetAncestor(info.Focus,2)==pinned.Window&&
            proof["documentFocused"]?.GetValue<bool>()!=true&&Class(info.Focus)!="Chrome_RenderWidgetHostHWND";
        bool inline=popups.Count>0||ambiguousFocus;
        string target=proof["target"]?.GetValue<string>()??"";
        // Include the Blink document, public target, and popup layout so Node
        // cannot replay an inline menu crop onto replaced or moved content.
        JsonArray revisionInput=[target,proof["document"]?.GetValue<string>()??"",windowID,pinned.Window.ToInt64(),
            frame.Left,frame.Top,frame.Right,frame.Bottom,surface.X,surface.Y,surface.Width,surface.Height,inline,ambiguousFocus,
            new JsonArray([.. popups.Select(p=>(JsonNode?)new JsonArray(p.Window.ToInt64(),p.Bounds.X,p.Bounds.Y,p.Bounds.Width,p.Bounds.Height))])];
        // The JSON text is hashed with SHA-256 and cut to 32 lowercase hex characters. Any change
        // in target, document, window id, HWND, frame, surface, flags or popup layout gives a
        // different token.
        string revisionSource=revisionInput.ToJsonString();string revision=Convert.ToHexString(SHA256.HashData(Protocol.Utf8.GetBytes(revisionSource))).ToLowerInvariant()[..32];
        // ID, X, Y, Width and Height are taken straight from the proof, defaulting to empty or 0
        // when absent.
        return new(pinned,frame.Box,client,surface,[.. popups],inline,ambiguousFocus,target,proof["document"]?.GetValue<string>()??"",
            proof["id"]?.GetValue<string>()??"",revision,proof["x"]?.GetValue<int>()??0,proof["y"]?.GetValue<int>()??0,
            proof["width"]?.GetValue<int>()??0,proof["height"]?.GetValue<int>()??0);
        }}finally{if(previousDpi!=IntPtr.Zero)SetThreadDpiAwarenessContext(previousDpi);}
    }
    /// <summary>
    /// Turns a frame from Node into its public form. It checks that the native proof names the
    /// frame's target, captures overlays when native UI is present, then replaces the target with
    /// the token and strips the proof. The resolved view becomes last, the reference that later
    /// input is checked against.
    /// </summary>
    internal static async Task Decorate(Process node,JsonObject frame,Func<Task<JsonObject>> currentProof)
    {
        JsonObject proof=frame["native"] as JsonObject??throw new InvalidDataException("browser_window_proof_invalid");
        if(proof["target"]?.GetValue<string>()!=frame["target"]?.GetValue<string>())
            throw new InvalidDataException("browser_target_changed");
        View resolved=Resolve(node,proof);
        JsonArray overlays=[];
        if(resolved.NativeUI)
        {
            await Captures.WaitAsync();
            try
            {
            // Keep the validated HWND pinned and revalidate it while the
            // capture runs.
            if(resolved.Popups.Length==0)
            {
                // With no popups, only ambiguous focus set NativeUI, so the whole client area is
                // captured and the part that overlaps the render surface is mapped into page
                // space. With a 1600-pixel surface and an 800-wide page the scale is 0.5, so an
                // overlap starting 20 pixels into the surface lands at page X plus 10.
                byte[] pixels=await GallebexGraphicsCapture.Capture(resolved.Pin.Window,resolved.Pin.Process.Id,resolved.Client.Width,resolved.Client.Height,()=>Validate(resolved.Pin),proof["blankDocument"]?.GetValue<bool>()==true,false);
                Rectangle overlap=Rectangle.Intersect(resolved.Surface,resolved.Client);
                Rectangle crop=new(overlap.X-resolved.Client.X,overlap.Y-resolved.Client.Y,overlap.Width,overlap.Height);
                double scaleX=(double)resolved.Width/resolved.Surface.Width,scaleY=(double)resolved.Height/resolved.Surface.Height;
                overlays.Add(Image(pixels,crop,resolved.X+(int)Math.Round((overlap.X-resolved.Surface.X)*scaleX),resolved.Y+(int)Math.Round((overlap.Y-resolved.Surface.Y)*scaleY),(int)Math.Round(overlap.Width*scaleX),(int)Math.Round(overlap.Height*scaleY)));
            }
            // Draw popups bottom-up, each cropped to the visible frame.
            foreach(Popup popup in Enumerable.Reverse(resolved.Popups))
            {
                byte[] pixels=await GallebexGraphicsCapture.Capture(popup.Window,resolved.Pin.Process.Id,popup.Client.Width,popup.Client.Height,()=>{
                    Validate(resolved.Pin);
                    if(GetWindowThreadProcessId(popup.Window,out uint owner)==0||owner!=(uint)resolved.Pin.Process.Id||
                        GetAncestor(popup.Window,3)!=resolved.Pin.Window||!GetWindowRect(popup.Window,out Rect bounds)||
                        bounds.Box!=popup.Bounds||Client(popup.Window)!=popup.Client)throw new InvalidDataException("browser_target_changed");
                },false,true);
                // Each popup's client rectangle is placed in page space with the same
                // surface-to-page scale, even when the popup extends past the surface.
                double scaleX=(double)resolved.Width/resolved.Surface.Width,scaleY=(double)resolved.Height/resolved.Surface.Height;
                Rectangle destination=new(resolved.X+(int)Math.Round((popup.Client.X-resolved.Surface.X)*scaleX),resolved.Y+(int)Math.Round((popup.Client.Y-resolved.Surface.Y)*scaleY),(int)Math.Round(popup.Client.Width*scaleX),(int)Math.Round(popup.Client.Height*scaleY));
                // The destination is clipped to the frame's own width and height. A popup lying
                // wholly outside the frame produces no overlay.
                Rectangle visible=Rectangle.Intersect(destination,new(0,0,frame["width"]!.GetValue<int>(),frame["height"]!.GetValue<int>()));
                if(visible.Width>=1&&visible.Height>=1)
                {
                    // The clipped offset is mapped back to popup pixels by dividing by the scale,
                    // and the crop is capped at the popup size. At scale 0.5, a destination
                    // starting at page X -10 is clipped to 0, so the crop starts 20 popup pixels
                    // in.
                    int cropX=(int)Math.Round((visible.X-destination.X)/scaleX),cropY=(int)Math.Round((visible.Y-destination.Y)/scaleY);
                    Rectangle crop=new(cropX,cropY,Math.Min(popup.Client.Width-cropX,(int)Math.Round(visible.Width/scaleX)),Math.Min(popup.Client.Height-cropY,(int)Math.Round(visible.Height/scaleY)));
                    overlays.Add(Image(pixels,crop,visible.X,visible.Y,visible.Width,visible.Height));
                }
            }
            // After every capture a fresh proof is fetched and resolved. A different token means
            // the layout changed during capture, and throwing discards the overlays.
            if(Resolve(node,await currentProof()).Token!=resolved.Token)throw new InvalidDataException("browser_target_changed");
            }finally{Captures.Release();}
        }
        // Shared state is updated only after all checks pass, so a throw leaves the previous last
        // and publicTarget in place.
        last=resolved;publicTarget=resolved.Token;frame["target"]=resolved.Token;frame.Remove("native");
        if(overlays.Count>0)frame["overlays"]=overlays;
    }
    /// <summary>
    /// Gives each distinct frame body a sequence: the hex SHA-256 of its serialized JSON,
    /// recomputed only when the body differs from the previous one. If the client's after value
    /// equals that sequence, a small unchanged reply takes the frame's place. The frame passed in
    /// is mutated: its sequence is removed and, unless the reply is unchanged, set again.
    /// </summary>
    internal static JsonObject FrameReply(JsonObject frame,string? after)
    {
        // The transport sequence differs on every poll. Keep it out of the
        // snapshot revision so an idle page can be answered as unchanged.
        frame.Remove("sequence");
        if(lastFrame==null||!JsonNode.DeepEquals(lastFrame,frame))
        {
            byte[] content=JsonSerializer.SerializeToUtf8Bytes(frame);
            // A body over 30 MiB throws before lastFrame and lastSequence change, so the previous
            // frame stays the reference.
            if(content.Length>Protocol.WireLimit)throw new InvalidDataException("browser_frame_limit");
            lastSequence=Convert.ToHexString(SHA256.HashData(content));
            lastFrame=(JsonObject)frame.DeepClone();
        }
        string sequence=lastSequence;
        if(sequence==after)return new(){["unchanged"]=true,["sequence"]=sequence};
        frame["sequence"]=sequence;
        return frame;
    }
    /// <summary>
    /// Decodes the captured image bytes, draws region scaled into a width×height ARGB bitmap, and
    /// returns it as base64 PNG together with its page placement. Only the most recent call is
    /// cached, and a hit returns a deep copy so the caller may edit the result.
    /// </summary>
    private static JsonObject Image(byte[] pixels,Rectangle region,int x,int y,int width,int height)
    {
        Rectangle destination=new(x,y,width,height);
        if(cachedOverlay is {Pixels:var pixelsMatch,Crop:var cropMatch,Destination:var destinationMatch}&&
            pixelsMatch==pixels&&cropMatch==region&&destinationMatch==destination)
            return (JsonObject)cachedOverlay.Image.DeepClone();
        using MemoryStream input=new(pixels,false);using Bitmap source=new(input);
        // Rejects an empty output, an output over 40,000,000 pixels and a crop that reaches
        // outside the source image. A cached entry has already passed these checks.
        if(width<1||height<1||(long)width*height>40000000||region.X<0||region.Y<0||region.Right>source.Width||region.Bottom>source.Height)
            throw new InvalidDataException("browser_frame_limit");
        using Bitmap cropped=new(width,height,System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using(Graphics graphics=Graphics.FromImage(cropped)){graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;graphics.DrawImage(source,new Rectangle(0,0,width,height),region,GraphicsUnit.Pixel);}
        using MemoryStream png=new();cropped.Save(png,System.Drawing.Imaging.ImageFormat.Png);if(png.Length>Protocol.PngLimit)throw new InvalidDataException("browser_frame_limit");
        // The encoded PNG is capped at 20 MiB before base64 makes it about a third larger.
        JsonObject image=new(){["png"]=Convert.ToBase64String(png.ToArray()),["x"]=x,["y"]=y,["width"]=width,["height"]=height};
        // The cache keeps its own copy, so edits to the returned object do not show up in later
        // hits.
        cachedOverlay=new(pixels,region,destination,(JsonObject)image.DeepClone());
        return image;
    }
    /// <summary>
    /// Runs the input path under per-monitor v2 DPI awareness, as Resolve does, so cursor positions
    /// and rectangles share physical pixels. Returns true when the input was sent natively, and
    /// false when it is left to the caller with the current modifiers filled in.
    /// </summary>
    internal static bool HandleInput(Process node,NativeInputCoordinator.Lease lease,JsonObject input,JsonObject proof,bool pagePointerHeld=false)
    {
        IntPtr previousDpi=SetThreadDpiAwarenessContext(new IntPtr(-4));
        try{return HandleInputCore(node,lease,input,proof,pagePointerHeld);}
        finally{if(previousDpi!=IntPtr.Zero)SetThreadDpiAwarenessContext(previousDpi);}
    }
    private static bool HandleInputCore(Process node,NativeInputCoordinator.Lease lease,JsonObject input,JsonObject proof,bool pagePointerHeld)
    {
        View expected=last??throw new InvalidDataException("browser_target_changed");
        View actual=Resolve(node,proof);
        // While the page holds a pointer, pointer input is refused once focus is ambiguous.
        if(pagePointerHeld&&actual.InlineUI&&input["kind"]?.GetValue<string>()=="pointer")throw new InvalidDataException("browser_target_changed");
        if(proof["focusAmbiguous"]?.GetValue<bool>()==true)throw new InvalidDataException("browser_target_changed");
        // Without native UI, input is accepted only when the proof says the document itself has
        // focus.
        if(!actual.NativeUI&&proof["documentFocused"]?.GetValue<bool>()!=true)throw new InvalidDataException("browser_target_changed");
        int pressedButtons=NativeGuestInput.PressedButtons(lease);
        // A key-up, or a mask-0 pointer event while buttons are held, is a release. It may pass
        // under a changed token so that held keys and buttons can still be let go, but it must
        // still quote the public target.
        bool releaseOnly=(input["kind"]?.GetValue<string>()=="key"&&input["down"]?.GetValue<bool>()==false)||
            (pressedButtons!=0&&input["kind"]?.GetValue<string>()=="pointer"&&input["mask"]?.GetValue<int>()==0);
        if(input["target"]?.GetValue<string>()!=publicTarget||(actual.Token!=expected.Token&&!releaseOnly))
            throw new InvalidDataException("browser_target_changed");
        // Translate the capture token back to Node's authoritative page target
        // so a compromised renderer still cannot spoof the CDP client's route.
        input["target"]=actual.NodeTarget;
        if(input["kind"]?.GetValue<string>()=="pointer")
        {
            // For events outside the page rectangle, a held button clamps the point to the edge;
            // page X 100, width 800 and x 950 give 899. With no button held, any native UI is
            // dismissed with Escape and the event goes back to the caller.
            int clientX=input["x"]?.GetValue<int>()??-1,clientY=input["y"]?.GetValue<int>()??-1;
            if(clientX<actual.X||clientX>=actual.X+actual.Width||clientY<actual.Y||clientY>=actual.Y+actual.Height)
            {
                if(pressedButtons!=0)
                {
                    // A button release still needs one final page-space sample.
                    input["x"]=Math.Clamp(clientX,actual.X,actual.X+actual.Width-1);
                    input["y"]=Math.Clamp(clientY,actual.Y,actual.Y+actual.Height-1);
                }
                else
                {
                    if(actual.NativeUI){Focus(actual);Tap(actual,[InputStroke.Key(0x1B,false,false),InputStroke.Key(0x1B,true,false)]);}
                    // Modifier bits are read from the keys currently pressed: Alt 1, Ctrl 2,
                    // either Windows key 4, Shift 8.
                    int modifiers=(NativeGuestInput.PressedKey(18)?1:0)|(NativeGuestInput.PressedKey(17)?2:0)|
                        (NativeGuestInput.PressedKey(0x5B)||NativeGuestInput.PressedKey(0x5C)?4:0)|(NativeGuestInput.PressedKey(16)?8:0);
                    input["modifiers"]=modifiers;
                    return false;
                }
            }
        }
        // Every path below acts on the window, so focus is forced first. This throws if the
        // browser cannot be brought forward.
        Focus(actual);
        // Pointer input outside any native popup goes back to the page with
        // the current modifiers; a held button is always delivered natively.
        if(input["kind"]?.GetValue<string>()=="pointer"&&!actual.InlineUI&&pressedButtons==0&&
            (pagePointerHeld||!actual.Popups.Any(p=>p.Client.Contains(
                actual.Surface.X+(int)Math.Round((double)((input["x"]?.GetValue<int>()??-1)-actual.X)*actual.Surface.Width/actual.Width),
                actual.Surface.Y+(int)Math.Round((double)((input["y"]?.GetValue<int>()??-1)-actual.Y)*actual.Surface.Height/actual.Height)))))
        {input["modifiers"]=(NativeGuestInput.PressedKey(18)?1:0)|(NativeGuestInput.PressedKey(17)?2:0)|(NativeGuestInput.PressedKey(0x5B)||NativeGuestInput.PressedKey(0x5C)?4:0)|(NativeGuestInput.PressedKey(16)?8:0);return false;}
        // Everything else is delivered natively: every key, and pointer events made with ambiguous
        // focus, with a held button, or over a popup while the page holds no pointer. Any other
        // kind is rejected.
        if(input["kind"]?.GetValue<string>()=="pointer")Pointer(actual,lease,input);
        else if(input["kind"]?.GetValue<string>()=="key")Keyboard(actual,lease,input);
        else throw new InvalidDataException("browser_input_invalid");
        return true;
    }
    /// <summary>
    /// Treats a fresh press outside the page's horizontal span as a pane switch: any native UI is
    /// dismissed with Escape and true is returned. A fresh press means some of bits 1, 2, 4 are set
    /// and no button is held in the lease. Other events return false, and a stale target or token
    /// throws before the position is checked.
    /// </summary>
    internal static bool SelectPane(Process node,NativeInputCoordinator.Lease lease,JsonObject input,JsonObject proof)
    {
        if(input["kind"]?.GetValue<string>()!="pointer"||NativeGuestInput.PressedButtons(lease)!=0||((input["mask"]?.GetValue<int>()??0)&7)==0)return false;
        View actual=Resolve(node,proof);
        if(last==null||input["target"]?.GetValue<string>()!=publicTarget||actual.Token!=last.Token)throw new InvalidDataException("browser_target_changed");
        // Only a click outside the page's horizontal span selects another
        // pane; clicks inside stay with the page.
        int clientX=input["x"]?.GetValue<int>()??-1;if(clientX>=actual.X&&clientX<actual.X+actual.Width)return false;
        if(actual.NativeUI){Focus(actual);Tap(actual,[InputStroke.Key(0x1B,false,false),InputStroke.Key(0x1B,true,false)]);}
        return true;
    }
    // Refresh the expected view when the same window and target change
    // geometry.
    internal static void Transition(Process node,JsonObject proof)
    {
        View actual=Resolve(node,proof);
        // The view counts as the same when the Node target, the window handle and the process
        // start time all match, so a new process that reuses the handle does not take over the old
        // view. Otherwise last is left unchanged.
        if(last!=null&&last.NodeTarget==actual.NodeTarget&&last.Pin.Window==actual.Pin.Window&&last.Pin.Started==actual.Pin.Started)
            last=actual;
    }
    internal static bool Edit(Process node,JsonObject proof,string action,string text="")
    {
        // Returns false without acting unless native UI is open. Inserted text is typed one UTF-16
        // unit at a time as a key down and up, the same stroke form Keyboard uses for plain code
        // points.
        View actual=Resolve(node,proof);
        if(!actual.NativeUI)return false;
        Focus(actual);
        if(action=="insert-text"){
            // Keep the transport well below Chrome's paste limit while
            // covering ordinary authored text.
            if(Protocol.Utf8.GetByteCount(text)>8192)throw new InvalidDataException("browser_input_invalid");
            // Insert literal text independently of the guest keyboard layout,
            // which would reinterpret codepoints that require Shift.
            Tap(actual,text.SelectMany(c=>new[]{InputStroke.Key(c,false,true),InputStroke.Key(c,true,true)}).ToArray());
            return true;
        }
        // Each shortcut is sent as Ctrl down, letter down, letter up, Ctrl up. The virtual keys
        // 0x56, 0x43, 0x58 and 0x41 are V, C, X and A.
        ushort key=action switch{"paste"=>0x56,"copy"=>0x43,"cut"=>0x58,"select-all"=>0x41,_=>throw new InvalidDataException("browser_input_invalid")};
        Tap(actual,[InputStroke.Key(0x11,false,false),InputStroke.Key(key,false,false),InputStroke.Key(key,true,false),InputStroke.Key(0x11,true,false)]);
        return true;
    }
    // Composition differs from committed text editing: it must drive the
    // IMM32 owner of the focused renderer HWND but must not re-enter the
    // host clipboard. The returned editor rectangle is translated into
    // capture coordinates so Node can position its transparent native window.
    internal static async Task<JsonObject?> Ime(Process node,JsonObject proof,JsonObject input,CancellationToken token)
    {
        // Returns null without touching focus when no native UI is open.
        View actual=Resolve(node,proof);
        if(!actual.NativeUI)return null;
        Focus(actual);
        // Text that the IME commits is typed through Tap with the same per-unit unicode strokes as
        // Edit.
        JsonObject reply=await WindowsIme.Handle(input,actual.Pin.Process.Id,actual.Token,actual.Surface.X,actual.Surface.Y,
            text=>Tap(actual,text.SelectMany(c=>new[]{InputStroke.Key(c,false,true),InputStroke.Key(c,true,true)}).ToArray()),token);
        // A four-element rect is scaled into page space and offset by the page origin only, so it
        // is treated as relative to the surface whose origin was passed in. At scale 0.5, an x of
        // 40 becomes page X plus 20.
        if(reply["rect"] is JsonArray rectangle&&rectangle.Count==4)
        {
            double scaleX=(double)actual.Width/actual.Surface.Width,scaleY=(double)actual.Height/actual.Surface.Height;
            reply["rect"]=new JsonArray(actual.X+rectangle[0]!.GetValue<double>()*scaleX,actual.Y+rectangle[1]!.GetValue<double>()*scaleY,rectangle[2]!.GetValue<double>()*scaleX,rectangle[3]!.GetValue<double>()*scaleY);
        }
        return reply;
    }
    /// <summary>
    /// Revalidates the pin, asks for the foreground only when another root owner holds it, and then
    /// checks again, because SetForegroundWindow can be refused.
    /// </summary>
    private static void Focus(View actual)
    {
        Validate(actual.Pin);
        if(GetAncestor(GetForegroundWindow(),3)!=actual.Pin.Window)SetForegroundWindow(actual.Pin.Window);
        if(GetAncestor(GetForegroundWindow(),3)!=actual.Pin.Window)throw new InvalidDataException("browser_focus_required");
    }
    /// <summary>
    /// Copies the pin's identity into locals when the predicate is made. The predicate answers
    /// false while SessionGuard is unavailable, or when the PID now has a different start time,
    /// session or executable. It answers true when the process has exited or no longer exists, or
    /// when the window is gone or still owned by that PID.
    /// </summary>
    private static Func<bool> ReleaseAllowed(View actual)
    {
        int processID=actual.Pin.Process.Id;DateTime started=actual.Pin.Started;
        string executable=actual.Pin.Executable;IntPtr window=actual.Pin.Window;int sessionID=actual.Pin.Process.SessionId;
        return()=>{
            if(!SessionGuard.Available())return false;
            try
            {
                using Process process=Process.GetProcessById(processID);
                if(process.HasExited)return true;
                if(process.StartTime.ToUniversalTime()!=started||process.SessionId!=sessionID||
                    !string.Equals(process.MainModule?.FileName,executable,StringComparison.OrdinalIgnoreCase))return false;
                return!IsWindow(window)||(GetWindowThreadProcessId(window,out uint identity)!=0&&identity==processID);
            }
            catch(ArgumentException){return true;}
            catch(InvalidOperationException){return true;}
            catch{return false;}
        };
    }
    /// <summary>
    /// Sends strokes through the lease and gives NativeGuestInput a check that revalidates the pin
    /// and requires the browser to stay in the foreground, along with the ReleaseAllowed predicate.
    /// </summary>
    private static void Emit(View actual,NativeInputCoordinator.Lease lease,InputStroke[] strokes)
    {
        NativeGuestInput.Emit(lease,strokes,()=>{
            Validate(actual.Pin);
            // Chrome can retarget dialogs after a cursor move. Never guess a
            // child HWND: fail loudly rather than delivering input blind.
            if(GetAncestor(GetForegroundWindow(),3)!=actual.Pin.Window)throw new InvalidDataException("browser_focus_required");
        },ReleaseAllowed(actual));
    }
    /// <summary>
    /// Uses a lease of its own, closed in finally and never added to browserLeases. One-shot
    /// sequences therefore do not touch the caller's lease, and Close does not reset them.
    /// </summary>
    private static void Tap(View actual,InputStroke[] strokes)
    {
        NativeInputCoordinator.Lease lease=NativeGuestInput.OpenLease();
        try{Emit(actual,lease,strokes);}finally{NativeGuestInput.CloseLease(lease);}
    }
    /// <summary>
    /// Maps page coordinates to screen pixels through the surface. With page X 0 and width 800 over
    /// a surface at X 100 that is 1600 wide, x 400 becomes 100 + 400×2 = 900. The point must fall
    /// inside the browser client or a popup before the cursor moves.
    /// </summary>
    private static void Pointer(View actual,NativeInputCoordinator.Lease lease,JsonObject input)
    {
        int clientX=input["x"]?.GetValue<int>()??-1,clientY=input["y"]?.GetValue<int>()??-1,mask=input["mask"]?.GetValue<int>()??-1;
        // The mask has seven bits: 1, 2 and 4 are buttons, 8 and 16 are the vertical wheel, and 32
        // and 64 are the horizontal wheel.
        if(mask is<0 or>127||clientX<0||clientY<0)throw new InvalidDataException("browser_input_invalid");
        int guestX=actual.Surface.X+(int)Math.Round((double)(clientX-actual.X)*actual.Surface.Width/actual.Width);
        int guestY=actual.Surface.Y+(int)Math.Round((double)(clientY-actual.Y)*actual.Surface.Height/actual.Height);
        if(!actual.Client.Contains(guestX,guestY)&&!actual.Popups.Any(popup=>popup.Client.Contains(guestX,guestY)))throw new InvalidDataException("browser_input_invalid");
        if(!SetCursorPos(guestX,guestY))throw new InvalidDataException("browser_input_failed");
        int previousMask=NativeGuestInput.PressedButtons(lease);var strokes=new List<InputStroke>();
        // Only a button whose bit differs from what the lease already holds produces a stroke, and
        // a cleared bit becomes a release.
        foreach(int bit in new[]{1,2,4})if((mask&bit)!=(previousMask&bit))strokes.Add(InputStroke.Button(bit,(mask&bit)==0));
        if(input["deltaX"]!=null||input["deltaY"]!=null)
        {
            // Explicit deltas take the place of the mask's wheel bits and are limited to ±2048
            // page pixels.
            int deltaX=input["deltaX"]?.GetValue<int>()??0,deltaY=input["deltaY"]?.GetValue<int>()??0;
            if(Math.Abs(deltaX)>2048||Math.Abs(deltaY)>2048)throw new InvalidDataException("browser_input_invalid");
            // Scale page pixels to wheel units: 120 per 100 pixels.
            if(deltaY!=0)strokes.Add(InputStroke.Wheel(-deltaY*120/100,false));
            // The vertical delta is negated and the horizontal one is not. Integer division
            // truncates, so deltaY 50 gives -60, deltaY 1 gives -1, and deltaX 50 gives 60.
            if(deltaX!=0)strokes.Add(InputStroke.Wheel(deltaX*120/100,true));
        }
        else
        {
            // Without deltas, bit 8 scrolls +120 and bit 16 scrolls -120; horizontally, 32 gives
            // -120 and 64 gives +120. When both bits of a pair are set, the first one checked
            // wins.
            if((mask&24)!=0)strokes.Add(InputStroke.Wheel((mask&8)!=0?120:-120,false));
            if((mask&96)!=0)strokes.Add(InputStroke.Wheel((mask&32)!=0?-120:120,true));
        }
        // A pure move with unchanged buttons emits no strokes; only the cursor moves.
        if(strokes.Count>0)Emit(actual,lease,strokes.ToArray());
    }
    /// <summary>
    /// Turns a keysym into strokes and stores them per keysym in the lease. The key-up then
    /// releases exactly what was pressed, even if modifiers changed in between.
    /// </summary>
    private static void Keyboard(View actual,NativeInputCoordinator.Lease lease,JsonObject input)
    {
        uint key=input["keysym"]?.GetValue<uint>()??0;bool down=input["down"]?.GetValue<bool>()??false;
        Dictionary<uint,ushort> table=new(){
            [0xFF08]=8,[0xFF09]=9,[0xFF0D]=13,[0xFF1B]=27,[0xFF50]=36,[0xFF51]=37,[0xFF52]=38,[0xFF53]=39,[0xFF54]=40,
            [0xFF55]=33,[0xFF56]=34,[0xFF57]=35,[0xFFFF]=46,[0xFFE1]=16,[0xFFE2]=16,[0xFFE3]=17,[0xFFE4]=17,
            [0xFFE9]=18,[0xFFEA]=18,[0xFFE7]=91,[0xFFE8]=92,[0xFFEB]=91,[0xFFEC]=92};
        // The twelve keysyms 0xFFBE to 0xFFC9 map to consecutive virtual keys starting at 0x70, so
        // 0xFFC0 becomes 0x72.
        for(uint f=0xFFBE;f<=0xFFC9;f++)table[f]=(ushort)(0x70+f-0xFFBE);
        if(!down)
        {
            // A key-up with no stored strokes is ignored.
            if(lease.Symbols.Remove(key,out var active))Emit(actual,lease,active.Select(stroke=>stroke with{Up=true}).ToArray());
            return;
        }
        // A repeated key-down re-sends the stored strokes without computing them again.
        if(lease.Symbols.TryGetValue(key,out var existing)){Emit(actual,lease,existing);return;}
        // Keysyms found in the table are sent as plain virtual-key strokes.
        if(table.TryGetValue(key,out ushort translated))
        {InputStroke[] strokes=[InputStroke.Key(translated,false,false)];lease.Symbols[key]=strokes;Emit(actual,lease,strokes);return;}
        // A keysym whose top byte is 0x01 carries the code point in its low 24 bits, so 0x010020AC
        // yields 0x20AC. Any other keysym is used as the code point directly.
        uint codepoint=(key&0xFF000000)==0x01000000?key&0x00FFFFFF:key;
        // Rejects control characters below 0x20, values past 0x10FFFF and surrogate halves.
        if(codepoint is<0x20 or>0x10FFFF||(codepoint is>=0xD800 and<=0xDFFF))throw new InvalidDataException("browser_input_invalid");
        // Keep the same layout-sensitive path for Ctrl-chords the way the
        // browser observes them. Unmodified unicode remains layout-independent.
        InputStroke[] strokesFor;
        if(codepoint<=0xFFFF&&(NativeGuestInput.PressedKey(17)||NativeGuestInput.PressedKey(18)))
        {
            // VkKeyScan returns a negative value when the character has no key in the current
            // layout. Only the low byte, the virtual key, is kept and the shift state in the high
            // byte is dropped, so a Ctrl or Alt chord sends the bare key.
            short scan=VkKeyScan((char)codepoint);
            if(scan<0)throw new InvalidDataException("browser_input_invalid");
            strokesFor=[InputStroke.Key((ushort)(scan&0xFF),false,false)];
        }
        else strokesFor=char.ConvertFromUtf32((int)codepoint).Select(c=>InputStroke.Key(c,false,true)).ToArray();
        // A supplementary code point becomes two UTF-16 units, each sent as a unicode stroke, and
        // the whole set is stored for the matching key-up.
        lease.Symbols[key]=strokesFor;Emit(actual,lease,strokesFor);
    }
    /// <summary>
    /// Resets every session lease, disposes the pinned processes and clears the cached views,
    /// tokens and frames. Input then throws until the next Decorate.
    /// </summary>
    internal static void Close()
    {
        NativeInputCoordinator.Lease[] leases;
        // The set is copied under its lock, so the resets run outside it.
        lock(browserLeases)leases=browserLeases.ToArray();
        foreach(NativeInputCoordinator.Lease lease in leases)NativeGuestInput.ResetLease(lease);
        lock(Windows){foreach(Pin pin in Windows.Values)pin.Process.Dispose();
        Windows.Clear();}
        last=null;publicTarget="";cachedOverlay=null;lastFrame=null;lastSequence="";
    }
    /// <summary>
    /// Win32 imports. The flag numbers used above follow the Win32 constants: snapshot 2 selects
    /// processes, and GetAncestor 2 and 3 select the root and the root owner.
    /// </summary>
    [DllImport("kernel32.dll",SetLastError=true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags,uint process);
    [DllImport("kernel32.dll",EntryPoint="Process32FirstW",CharSet=CharSet.Unicode)] private static extern bool Process32First(IntPtr snapshot,ref ProcessEntry entry);
    [DllImport("kernel32.dll",EntryPoint="Process32NextW",CharSet=CharSet.Unicode)] private static extern bool Process32Next(IntPtr snapshot,ref ProcessEntry entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("user32.dll")] private static extern bool EnumWindows(Enumerate callback,IntPtr data);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr window,Enumerate callback,IntPtr data);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window,out uint process);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window,out Rect rectangle);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr window,out Rect rectangle);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr window,ref Point point);
    [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr window,ref Point point);
    [DllImport("user32.dll")] private static extern IntPtr ChildWindowFromPointEx(IntPtr parent,Point point,uint flags);
    [DllImport("user32.dll",EntryPoint="GetClassNameW",CharSet=CharSet.Unicode)] private static extern int GetClassName(IntPtr window,StringBuilder name,int length);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window,uint command);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window,uint flags);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
    [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint thread,ref GuiThread info);
    [DllImport("user32.dll")] private static extern bool SetCursorPos(int x,int y);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
    [DllImport("user32.dll",EntryPoint="VkKeyScanW",CharSet=CharSet.Unicode)] private static extern short VkKeyScan(char key);
    /// <summary>
    /// Callback shape for EnumWindows and EnumChildWindows. Returning true continues the
    /// enumeration.
    /// </summary>
    private delegate bool Enumerate(IntPtr window,IntPtr data);
    /// <summary>
    /// Same layout as the Win32 RECT. Box converts its edges into a Rectangle.
    /// </summary>
    private struct Rect
    {
        internal int Left;internal int Top;internal int Right;internal int Bottom;
        internal readonly Rectangle Box=>Rectangle.FromLTRB(Left,Top,Right,Bottom);
    }
    /// <summary>
    /// Same layout as GUITHREADINFO. Size must be set before GetGUIThreadInfo is called, as Resolve
    /// does.
    /// </summary>
    private struct GuiThread
    {
        internal uint Size;internal uint Flags;internal IntPtr Active;internal IntPtr Focus;internal IntPtr Capture;
        internal IntPtr MenuOwner;internal IntPtr MoveSize;internal IntPtr Caret;internal Rect CaretRect;
    }
    /// <summary>
    /// Win32 POINT layout, used by the imports in place of System.Drawing.Point.
    /// </summary>
    private struct Point{internal int X;internal int Y;}
    /// <summary>
    /// Same layout as PROCESSENTRY32W, with the executable name held as a 260-character inline
    /// buffer and Heap sized to a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct ProcessEntry
    {
        internal uint Size;internal uint Usage;internal uint ID;internal nuint Heap;internal uint Module;internal uint Threads;
        internal uint Parent;internal int Priority;internal uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)] internal string File;
    }
}
