/*
 * Captures one window's client area as PNG bytes through a long-lived Windows.Graphics.Capture
 * session. Callers go through Capture, which takes a one-slot gate, then reuses or builds the
 * shared CaptureSession on a Direct3D 11 device and reads one frame. A frame-arrival callback
 * hands the newest frame to Read. Read checks the window geometry before and after copying, crops
 * the client rectangle, and reuses the cached PNG when the client pixels match the last ones. An
 * idle timer disposes the session about 1.5 seconds after the last capture, unless a capture holds
 * the gate.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using PixelBitmap = System.Drawing.Bitmap;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT;

namespace Cage.GuestClipboard;

internal static class GallebexGraphicsCapture
{
    /// <summary>
    /// Passed to ActivationFactory.Get in Item to obtain the interop factory for
    /// GraphicsCaptureItem.
    /// </summary>
    private static readonly Guid ItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    /// <summary>
    /// Interface id handed to the factory's create-for-window method, so the returned pointer can
    /// be wrapped as a GraphicsCaptureItem.
    /// </summary>
    private static readonly Guid ItemInterface = new("79c3f95b-31f7-4ec2-a464-632ef5d30760");
    /// <summary>
    /// Used with QueryInterface in Device to get the DXGI side of the new D3D11 device.
    /// </summary>
    private static readonly Guid DxgiDevice = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    /// <summary>
    /// Serializes Capture and Expire, so the shared session and its cache are used by one caller at
    /// a time.
    /// </summary>
    private static readonly SemaphoreSlim CaptureGate = new(1, 1);
    /// <summary>
    /// The one live session, replaced when a request's window, process, size or flags differ; only
    /// read or written while CaptureGate is held.
    /// </summary>
    private static CaptureSession? current;
    /// <summary>
    /// Fires once after the delay set in Capture's finally; Expire only disposes the session if it
    /// can take the gate at once.
    /// </summary>
    private static readonly Timer Idle = new(_ => _ = Expire());

    [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3D11CreateDevice(
        nint adapter,
        uint driver,
        nint software,
        uint flags,
        nint features,
        uint featureCount,
        uint sdk,
        out nint device,
        out uint level,
        out nint context);

    [DllImport("d3d11.dll", CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgi, out nint device);
    /// <summary>
    /// Signature of the factory method read from vtable slot 3, the first slot after the three
    /// IUnknown methods.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateWindow(nint factory, nint window, ref Guid iid, out nint item);
    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool ClientToScreen(nint window, ref Point point);
    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("dwmapi.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DwmGetWindowAttribute(nint window, uint attribute, out Rect rect, int size);
    /// <summary>
    /// validate is caller-supplied and called repeatedly during a capture; an exception it throws
    /// ends the capture. allowSolid skips the blank-frame check, and preserveAlpha keeps the alpha
    /// channel in the PNG.
    /// </summary>
    internal static async Task<byte[]> Capture(
        nint window,
        int pid,
        int width,
        int height,
        Action validate,
        bool allowSolid = false,
        bool preserveAlpha = false)
    {
        await CaptureGate.WaitAsync();
        // Stops the idle timer so the session cannot expire while this capture uses it.
        Idle.Change(Timeout.Infinite, Timeout.Infinite);
        try
        {
        validate();
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
                throw new InvalidDataException("desktop_graphics_capture_unavailable");
        }
        catch (COMException exception) when (exception.HResult == unchecked((int)0x80070005))
        {
            throw new InvalidDataException("desktop_capture_permission_required", exception);
        }
        Exception? unavailable = null;
        // Tries the two driver values in order. A COM failure, a frame timeout or an empty frame
        // discards the session and moves on to the next driver; any other exception ends the
        // capture at once.
        foreach (var driver in new[] { 1u, 5u })
            try
            {
                return await CaptureDevice(window, pid, width, height, validate, driver, allowSolid, preserveAlpha);
            }
            catch (COMException exception) when (exception.HResult == unchecked((int)0x80070005))
            {
                throw new InvalidDataException("desktop_capture_permission_required", exception);
            }
            catch (Exception exception) when (
                exception is COMException || exception is TimeoutException ||
                exception is InvalidDataException { Message: "desktop_empty_frame" })
            {
                // Disposing here means the next attempt builds a fresh session on the next driver
                // instead of reusing the failed one.
                current?.Dispose();
                current = null;
                unavailable = exception;
            }
        // After both attempts fail, an empty last frame is reported as desktop_empty_frame; any
        // other failure is reported as an unavailable device.
        throw new InvalidDataException(
            unavailable is InvalidDataException ? "desktop_empty_frame" : "desktop_graphics_device_unavailable",
            unavailable);
        }
        finally
        {
            // Rearms the timer on every exit, including failures, so an unused session is disposed
            // after 1.5 seconds.
            Idle.Change(TimeSpan.FromMilliseconds(1500), Timeout.InfiniteTimeSpan);
            CaptureGate.Release();
        }
    }

    private static async Task<byte[]> CaptureDevice(
        nint window,
        int pid,
        int width,
        int height,
        Action validate,
        uint driver,
        bool allowSolid,
        bool preserveAlpha)
    {
        // Matches does not compare the driver, so a session created on the second driver is reused
        // by later calls as well.
        if (current?.Matches(window, pid, width, height, allowSolid, preserveAlpha) != true)
        {
            current?.Dispose();
            current = null;
            current = new CaptureSession(window, pid, width, height, driver, allowSolid, preserveAlpha);
        }
        return await current.Read(validate);
    }
    private static async Task Expire()
    {
        // Gives up right away if a capture holds the gate; that capture's finally rearms the timer
        // anyway.
        if (!await CaptureGate.WaitAsync(0))
            return;
        try
        {
            current?.Dispose();
            current = null;
        }
        finally
        {
            CaptureGate.Release();
        }
    }

    /// <summary>
    /// Samples about a 64 by 64 grid inside the image, leaving out a twelfth on each side, the top
    /// 15 percent and the bottom 5 percent. It counts samples whose red, green or blue differs by
    /// more than 8 from the first sample. Example: for 1200x800, x runs from 100 to 1100 in steps
    /// of 15 and y from 120 to 760 in steps of 10; eight or more differing samples mean the image
    /// has content.
    /// </summary>
    internal static bool HasContent(PixelBitmap bitmap)
    {
        var left = bitmap.Width / 12;
        var right = bitmap.Width - left;
        var top = bitmap.Height * 15 / 100;
        var bottom = bitmap.Height * 95 / 100;
        var reference = bitmap.GetPixel(left, top);
        var differing = 0;
        for (var y = top; y < bottom; y += Math.Max(1, (bottom - top) / 64))
            for (var x = left; x < right; x += Math.Max(1, (right - left) / 64))
            {
                var pixel = bitmap.GetPixel(x, y);
                if (Math.Abs(pixel.R - reference.R) > 8 ||
                    Math.Abs(pixel.G - reference.G) > 8 ||
                    Math.Abs(pixel.B - reference.B) > 8)
                    differing++;
            }
        return differing >= 8;
    }

    /// <summary>
    /// Owns one capture item, device, frame pool and session. It also keeps the last PNG and the
    /// last client pixels, so unchanged frames can return the cached result.
    /// </summary>
    private sealed class CaptureSession : IDisposable
    {
        private readonly nint window;
        private readonly int pid;
        private readonly int width;
        private readonly int height;
        private readonly bool allowSolid;
        private readonly bool preserveAlpha;
        private readonly GraphicsCaptureItem item;
        private readonly IDirect3DDevice device;
        /// <summary>
        /// Lock object guarding closed, latest and arrived, which the frame callback and Read both
        /// touch.
        /// </summary>
        private readonly object frames = new();
        private Direct3D11CaptureFramePool? pool;
        private GraphicsCaptureSession? capture;
        /// <summary>
        /// Newest frame not yet read; the frame it replaces is disposed.
        /// </summary>
        private Direct3D11CaptureFrame? latest;
        /// <summary>
        /// Completed when a frame arrives. Read replaces it after taking a frame, so the next wait
        /// only sees newer frames.
        /// </summary>
        private TaskCompletionSource<bool> arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private byte[]? encoded;
        private Windows.Storage.Streams.Buffer? pixelBuffer;
        private byte[] pixelsRead = [];
        /// <summary>
        /// Client-area pixels of the last encoded frame, packed row by row at width*4 bytes per
        /// row.
        /// </summary>
        private byte[]? previousPixels;
        /// <summary>
        /// Arrival time of the frame the cached PNG stands for; a frame with the same time returns
        /// the cache.
        /// </summary>
        private TimeSpan? timestamp;
        private bool closed;

        internal CaptureSession(
            nint window,
            int pid,
            int width,
            int height,
            uint driver,
            bool allowSolid,
            bool preserveAlpha)
        {
            this.window = window;
            this.pid = pid;
            this.width = width;
            this.height = height;
            this.allowSolid = allowSolid;
            this.preserveAlpha = preserveAlpha;
            // The item must be at least as large as the client area, and its area must not exceed
            // 40 million pixels.
            item = Item(window);
            if (item.Size.Width < width || item.Size.Height < height ||
                (long)item.Size.Width * item.Size.Height > 40_000_000L)
                throw new InvalidDataException("desktop_target_changed");
            device = Device(driver);
            try
            {
                // A free-threaded pool raises FrameArrived on a worker thread, hence the lock in
                // the handlers. It uses two buffers at the item's size in 8-bit BGRA.
                pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                    device,
                    DirectXPixelFormat.B8G8R8A8UIntNormalized,
                    2,
                    item.Size);
                capture = pool.CreateCaptureSession(item);
                capture.IsCursorCaptureEnabled = false;
                pool.FrameArrived += OnFrame;
                item.Closed += OnClosed;
                capture.StartCapture();
            }
            catch
            {
                // Releases anything built so far, such as the device, before the exception goes to
                // the caller.
                Dispose();
                throw;
            }
        }

        internal bool Matches(nint handle, int process, int w, int h, bool solid, bool alpha)
        {
            // A closed session never matches, so the item closing or a callback failure forces a
            // rebuild on the next call.
            lock (frames)
                return !closed && window == handle && pid == process && width == w && height == h &&
                       allowSolid == solid && preserveAlpha == alpha;
        }

        private void OnFrame(Direct3D11CaptureFramePool sender, object args)
        {
            try
            {
                var frame = sender.TryGetNextFrame();
                if (frame == null)
                    return;
                lock (frames)
                {
                    // After Dispose or close, late frames are dropped at once instead of being
                    // held.
                    if (closed)
                    {
                        frame.Dispose();
                        return;
                    }
                    latest?.Dispose();
                    latest = frame;
                    arrived.TrySetResult(true);
                }
            }
            catch (Exception exception)
            {
                // A failed callback closes the session and passes the exception to any Read
                // waiting on arrived.
                lock (frames)
                {
                    closed = true;
                    latest?.Dispose();
                    latest = null;
                    arrived.TrySetException(exception);
                }
            }
        }

        private void OnClosed(GraphicsCaptureItem sender, object args)
        {
            lock (frames)
            {
                closed = true;
                // A closed item faults the pending wait, so Read reports desktop_target_changed
                // instead of timing out.
                arrived.TrySetException(new InvalidDataException("desktop_target_changed"));
            }
        }

        internal async Task<byte[]> Read(Action validate)
        {
            validate();
            // The geometry snapshot is taken before the copy and compared after it, so a frame
            // taken while the window moved or resized is rejected.
            var geometry = Geometry(window, pid, width, height);
            lock (frames)
            {
                if (closed)
                    throw new InvalidDataException("desktop_target_changed");
                // No frame has arrived since the last read, so the cached PNG is returned without
                // waiting.
                if (latest == null && encoded != null)
                    return encoded;
            }
            // A TimeoutException after 3 seconds makes Capture try the next driver.
            await arrived.Task.WaitAsync(TimeSpan.FromSeconds(3));
            Direct3D11CaptureFrame frame;
            lock (frames)
            {
                if (closed || latest == null)
                    throw new InvalidDataException("desktop_target_changed");
                frame = latest;
                latest = null;
                arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            using (frame)
            try
            {
            // A frame with the same arrival time as the cached result needs no new encode.
            if (encoded != null && timestamp == frame.SystemRelativeTime)
                return encoded;
            using var source = await SoftwareBitmap.CreateCopyFromSurfaceAsync(
                frame.Surface,
                preserveAlpha
                    ? BitmapAlphaMode.Premultiplied
                    : BitmapAlphaMode.Ignore);
            validate();
            if (Geometry(window, pid, width, height) != geometry)
                throw new InvalidDataException("desktop_target_changed");
            // Maps the client origin into frame coordinates. The frame size must equal either the
            // visible bounds or the full window rectangle.
            var point = geometry.Source(frame.ContentSize.Width, frame.ContentSize.Height);
            // With preserveAlpha the copy is made premultiplied and converted here to straight
            // alpha. Otherwise alpha is ignored in both steps.
            using var normalized = SoftwareBitmap.Convert(
                source,
                BitmapPixelFormat.Bgra8,
                preserveAlpha ? BitmapAlphaMode.Straight : BitmapAlphaMode.Ignore);
            await LoadPixels(normalized);
            return await CompleteFrame(normalized, frame, point.X, point.Y, validate);
            }
            catch
            {
                // The failed frame was taken from latest, so the cached PNG no longer stands for the
                // newest content: the next read waits for a new frame and encodes it afresh.
                encoded = null;
                previousPixels = null;
                throw;
            }
        }

        private async Task LoadPixels(SoftwareBitmap source)
        {
            // Resizes the raw buffers only when the frame size changes; checked arithmetic throws
            // on overflow instead of wrapping.
            var length = checked(source.PixelWidth * source.PixelHeight * 4);
            if (pixelsRead.Length != length)
            {
                pixelsRead = new byte[length];
                pixelBuffer = new(checked((uint)length));
            }
            source.CopyToBuffer(pixelBuffer);
            using var reader = DataReader.FromBuffer(pixelBuffer);
            reader.ReadBytes(pixelsRead);
        }

        private async Task<byte[]> CompleteFrame(
            SoftwareBitmap source,
            Direct3D11CaptureFrame frame,
            int x,
            int y,
            Action validate)
        {
            // Compares only the client rows, not the whole frame, with the last encoded pixels.
            // Row start is ((y+row)*frameWidth + x)*4; for example x=8, y=31, frameWidth 1000 and
            // row 0 give (31*1000+8)*4 = 124032, with stride width*4.
            var changed = previousPixels == null;
            var stride = checked(width * 4);
            for (var row = 0; !changed && row < height; row++)
            {
                var start = ((y + row) * source.PixelWidth + x) * 4;
                changed = !pixelsRead.AsSpan(start, stride).SequenceEqual(previousPixels.AsSpan(row * stride, stride));
            }
            // previousPixels and encoded are set together below, so the cache is present whenever
            // the pixels are unchanged.
            if (!changed)
            {
                validate();
                timestamp = frame.SystemRelativeTime;
                return encoded!;
            }
            var bytes = await EncodeClient(source, x, y, width, height);
            validate();
            using var stream = new MemoryStream(bytes, false);
            using var bitmap = new PixelBitmap(stream);
            // Decoding the PNG again confirms its size. Unless solid frames are allowed, a
            // near-uniform image counts as empty, which Capture handles by retrying with the next
            // driver.
            if (bitmap.Width != width || bitmap.Height != height ||
                (!allowSolid && !HasContent(bitmap)))
                throw new InvalidDataException("desktop_empty_frame");
            // The pixel snapshot is updated only after the frame passes every check, so a rejected
            // frame never becomes the comparison base.
            previousPixels ??= new byte[checked(stride * height)];
            for (var row = 0; row < height; row++)
            {
                var start = ((y + row) * source.PixelWidth + x) * 4;
                pixelsRead.AsSpan(start, stride).CopyTo(previousPixels.AsSpan(row * stride, stride));
            }
            timestamp = frame.SystemRelativeTime;
            encoded = bytes;
            return bytes;
        }

        public void Dispose()
        {
            // closed is set under the lock first, so OnFrame drops frames that arrive while the
            // handlers are being detached. A waiting Read has its task cancelled.
            lock (frames)
            {
                closed = true;
                latest?.Dispose();
                latest = null;
                arrived.TrySetCanceled();
            }
            if (pool != null)
                pool.FrameArrived -= OnFrame;
            item.Closed -= OnClosed;
            capture?.Dispose();
            pool?.Dispose();
            device.Dispose();
        }
    }

    private static GraphicsCaptureItem Item(nint window)
    {
        using var factory = ActivationFactory.Get(
            "Windows.Graphics.Capture.GraphicsCaptureItem",
            ItemInterop);
        // Reads the factory's vtable pointer, then slot 3 of that table, and calls it as
        // CreateWindow for the given window handle.
        var entry = Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory.ThisPtr), 3 * nint.Size);
        var create = Marshal.GetDelegateForFunctionPointer<CreateWindow>(entry);
        var iid = ItemInterface;
        Marshal.ThrowExceptionForHR(create(factory.ThisPtr, window, ref iid, out var result));
        try
        {
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(result);
        }
        finally
        {
            // The raw pointer is released once it has been wrapped, whether or not wrapping
            // succeeded.
            Marshal.Release(result);
        }
    }

    private static IDirect3DDevice Device(uint driver)
    {
        // All four raw pointers start at zero, so the finally block releases only those that were
        // actually obtained.
        nint d3d = IntPtr.Zero, context = IntPtr.Zero, dxgi = IntPtr.Zero, native = IntPtr.Zero;
        try
        {
            Marshal.ThrowExceptionForHR(D3D11CreateDevice(
                IntPtr.Zero,
                driver,
                IntPtr.Zero,
                32u,
                IntPtr.Zero,
                0,
                7,
                out d3d,
                out _,
                out context));
            var iid = DxgiDevice;
            // The device is wrapped through its DXGI interface as the WinRT IDirect3DDevice that
            // the frame pool requires.
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(d3d, in iid, out dxgi));
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi, out native));
            return MarshalInterface<IDirect3DDevice>.FromAbi(native);
        }
        finally
        {
            if (native != IntPtr.Zero) Marshal.Release(native);
            if (dxgi != IntPtr.Zero) Marshal.Release(dxgi);
            if (context != IntPtr.Zero) Marshal.Release(context);
            if (d3d != IntPtr.Zero) Marshal.Release(d3d);
        }
    }

    /// <summary>
    /// Positions of one window at one moment. Equality compares all fields, which is how Read
    /// detects movement or resizing between two snapshots.
    /// </summary>
    private readonly record struct Snapshot(Rect Window, Rect Visible, int ClientX, int ClientY, int Width, int Height)
    {
        internal Point Source(int width, int height)
        {
            // Prefers the visible bounds and falls back to the window rectangle. Example: window
            // left 100, top 50, with the client origin at screen (108, 81), gives source (8, 31).
            var bounds = Visible.Right - Visible.Left == width && Visible.Bottom - Visible.Top == height
                ? Visible
                : Window.Right - Window.Left == width && Window.Bottom - Window.Top == height
                    ? Window
                    : throw new InvalidDataException("desktop_target_changed");
            return new(ClientX - bounds.Left, ClientY - bounds.Top);
        }
    }

    private readonly record struct Rect(int Left, int Top, int Right, int Bottom);

    private struct Point
    {
        internal int X;
        internal int Y;

        internal Point(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    private static Snapshot Geometry(nint window, int pid, int width, int height)
    {
        // Switches this thread's DPI awareness for the reads below and restores the previous
        // context in finally.
        var old = SetThreadDpiAwarenessContext(new(-4));
        try
        {
            // Fails when the session guard reports unavailable, the window now belongs to another
            // process, or the client size differs from the requested size. The client rect's
            // origin is 0,0, so Right and Bottom are the client's width and height.
            if (!SessionGuard.Available() ||
                GetWindowThreadProcessId(window, out var process) == 0 || process != pid ||
                !GetWindowRect(window, out var rect) ||
                !GetClientRect(window, out var client) ||
                client.Right != width || client.Bottom != height)
                throw new InvalidDataException("desktop_target_changed");
            var visible = rect;
            // On success (return value 0), the attribute's rectangle replaces the window rectangle
            // as the visible bounds.
            if (DwmGetWindowAttribute(window, 9, out var bounds, Marshal.SizeOf<Rect>()) == 0)
                visible = bounds;
            var point = new Point();
            if (!ClientToScreen(window, ref point))
                throw new InvalidDataException("desktop_target_changed");
            return new(rect, visible, point.X, point.Y, width, height);
        }
        finally
        {
            if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old);
        }
    }

    private static async Task<byte[]> EncodeClient(SoftwareBitmap source, int x, int y, int width, int height)
    {
        // The crop must lie entirely inside the frame; an offset that falls outside means the
        // window changed.
        if (x < 0 || y < 0 || x + width > source.PixelWidth || y + height > source.PixelHeight)
            throw new InvalidDataException("desktop_target_changed");
        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetSoftwareBitmap(source);
        // The encoder crops through BitmapTransform.Bounds, so only the client rectangle is
        // written to the PNG.
        encoder.BitmapTransform.Bounds = new() { X = (uint)x, Y = (uint)y, Width = (uint)width, Height = (uint)height };
        await encoder.FlushAsync();
        // Rejects both an empty PNG and one over 20 MiB before copying it into managed memory.
        if (output.Size is > Protocol.PngLimit or 0)
            throw new InvalidDataException("desktop_frame_limit");
        using var input = output.GetInputStreamAt(0);
        using var reader = new DataReader(input);
        var size = checked((uint)output.Size);
        if (await reader.LoadAsync(size) != size)
            throw new InvalidDataException("desktop_capture_buffer_invalid");
        var bytes = new byte[size];
        reader.ReadBytes(bytes);
        return bytes;
    }
}
