/*
 * Shows a remote desktop that arrives as KVM packets, and turns local keyboard and mouse input
 * into outgoing packets. Incoming bytes pass through ProcessData into the framer, which hands each
 * complete packet to ProcessPacket. Screen packets allocate the backing bitmap, picture and copy
 * packets draw into it, and monitor packets rebuild the monitor list. Every key-down and button
 * press that is sent is recorded, so ReleasePressedInput can send matching releases on focus loss,
 * disable, hide, owner deactivation, monitor change or reset. Outgoing packets leave only through
 * Emit and the SendPacket event, and only while the session is enabled. Most public members check
 * that they run on the creating thread.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrameRia.Desktop;

public sealed class DesktopSurface : Control
{
    public const int MaximumDimension = 16384;
    /// <summary>
    /// Total pixel cap, separate from the per-side cap. For example, 8192 x 4096 = 33,554,432 is
    /// exactly 32 x 1024 x 1024 and passes, while 8192 x 4097 is rejected.
    /// </summary>
    public const long MaximumPixels = 32L * 1024 * 1024;
    private const int MaximumMonitors = 256;
    private const int AllMonitors = 0xFFFF;
    private const int RefreshCommand = 6;
    private const int CtrlAltDelCommand = 10;
    private const int InitialMessageCommand = 11;
    private const int PictureMessage = 3;
    private const int CopyMessage = 4;
    private const int ScreenMessage = 7;
    private const int MonitorsMessage = 11;
    private const int SelectDisplayMessage = 12;
    private const int TerminateMessage = 59;
    private const int MonitorsBoundsMessage = 82;
    private const int CursorMessage = 88;
    /// <summary>
    /// Captured at construction and compared in CheckThread, so every checked member must run on
    /// the thread that created the control.
    /// </summary>
    private readonly int ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// Holds partial packet bytes between ProcessData calls. It is reset whenever the session turns
    /// on or off, so stale fragments never join new data.
    /// </summary>
    private readonly KvmPacketFramer framer = new();
    /// <summary>
    /// Each key is stored with its extended flag, so the extended and non-extended forms of a code
    /// are tracked and released separately.
    /// </summary>
    private readonly HashSet<(byte Key, bool Extended)> pressedKeys = [];
    /// <summary>
    /// Filled only by bounds packets. A monitor id without an entry is published with null bounds.
    /// </summary>
    private readonly Dictionary<ushort, Rectangle> monitorBounds = [];
    private Bitmap? desktop;
    private ushort[] monitorIds = [];
    private IReadOnlyList<DesktopMonitor> monitors = [];
    private Form? ownerForm;
    private bool sessionEnabled;
    private bool viewOnly;
    /// <summary>
    /// Stays false from a screen packet until the first picture tile is drawn, which keeps
    /// InputAvailable false while the bitmap is still blank.
    /// </summary>
    private bool hasImage;
    private bool fitToWindow = true;
    /// <summary>
    /// Re-entrancy guard for ReleasePressedInput, because emitting packets or dropping mouse
    /// capture can raise events that call it again.
    /// </summary>
    private bool releasing;
    private MouseButtons pressedButtons;
    /// <summary>
    /// Position sent with every mouse packet. It is updated before each emit, and it is reset to
    /// the origin when the screen size changes.
    /// </summary>
    private Point lastRemotePoint;

    /// <summary>
    /// Raised with each outgoing packet, but only through Emit, which drops packets while the
    /// session is disabled.
    /// </summary>
    public event Action<byte[]>? SendPacket;
    public event EventHandler? FrameReady, MonitorsChanged, DesktopSizeChanged;

    public DesktopSurface()
    {
        // OptimizedDoubleBuffer with AllPaintingInWmPaint avoids flicker on frequent tile updates,
        // and Selectable lets the control take focus so keyboard input can reach it.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.Black;
        TabStop = true;
    }

    public bool SessionEnabled
    {
        get => sessionEnabled;
        set
        {
            CheckThread();
            if (sessionEnabled == value) return;
            // Releases are sent before the flag turns false, because Emit drops every packet once
            // the session is disabled.
            if (!value) ReleasePressedInput();
            sessionEnabled = value;
            // Any change of session state discards the current image flag and any buffered partial
            // packet.
            hasImage = false; framer.Reset();
        }
    }
    /// <summary>
    /// Switching to view-only first sends releases for held input, so no key or button stays down
    /// on the remote side.
    /// </summary>
    public bool ViewOnly { get => viewOnly; set { CheckThread(); if (value == viewOnly) return; if (value) ReleasePressedInput(); viewOnly = value; } }
    public bool FitToWindow { get => fitToWindow; set { CheckThread(); fitToWindow = value; Invalidate(); } }
    public bool InputAvailable => sessionEnabled && !viewOnly && hasImage && Enabled && Visible && !IsDisposed;
    public Size DesktopSize => desktop?.Size ?? Size.Empty;
    public IReadOnlyList<DesktopMonitor> Monitors => monitors;
    public ushort SelectedMonitorId { get; private set; }
    public Rectangle DesktopViewport => DesktopGeometry.Viewport(ClientSize, DesktopSize, fitToWindow);

    private void CheckThread()
    {
        if (ownerThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("DesktopSurface must be used on its creating UI thread.");
        ObjectDisposedException.ThrowIf(IsDisposed, this);
    }

    public void StartSession()
    {
        CheckThread();
        // The full reset runs first and leaves the session disabled, and SessionEnabled must then
        // be true before any of the following Emit calls, or they would be dropped.
        ResetSession();
        SessionEnabled = true;
        Emit(KvmProtocol.Compression(60, 1024, 100));
        RequestMonitors();
        Emit(KvmProtocol.Pause(false));
        RequestRefresh();
    }
    public void ResetSession()
    {
        CheckThread();
        // Runs while sessionEnabled may still be true, so held keys and buttons are released on
        // the remote side before the flag clears.
        ReleasePressedInput();
        sessionEnabled = false;
        hasImage = false;
        framer.Reset();
        desktop?.Dispose(); desktop = null;
        monitorIds = [];
        monitorBounds.Clear();
        monitors = [];
        SelectedMonitorId = 0;
        Cursor = Cursors.Default;
        Invalidate();
        // Both events fire even when nothing changed, so listeners can always refresh to the empty
        // state.
        DesktopSizeChanged?.Invoke(this, EventArgs.Empty);
        MonitorsChanged?.Invoke(this, EventArgs.Empty);
    }
    public void RequestMonitors()
    {
        CheckThread();
        Emit(KvmProtocol.Command(InitialMessageCommand));
    }
    public void RequestRefresh()
    {
        CheckThread();
        Emit(KvmProtocol.Command(RefreshCommand));
    }
    public void SelectMonitor(ushort id)
    {
        CheckThread();
        // Outside a session this returns quietly. Inside one, an id that was never advertised
        // throws, except AllMonitors.
        if (!sessionEnabled) return;
        if (id != AllMonitors && !monitors.Any(m => m.Id == id))
            throw new ArgumentOutOfRangeException(nameof(id), "Monitor was not advertised by the server.");
        ReleasePressedInput();
        hasImage = false;
        // The old bitmap is dropped because the server is expected to send a fresh screen packet
        // for the new display. Until then, painting shows only the background.
        desktop?.Dispose(); desktop = null;
        Emit(KvmProtocol.SelectDisplay(id));
        RequestRefresh();
        Invalidate();
    }
    public void SendCtrlAltDel()
    {
        CheckThread();
        // Ignored unless the view is live and accepts input. Held keys are released first, so they
        // do not combine with the remote sequence.
        if (!InputAvailable) return;
        ReleasePressedInput();
        Emit(KvmProtocol.Command(CtrlAltDelCommand));
    }
    private void Emit(byte[] packet)
    {
        if (sessionEnabled) SendPacket?.Invoke(packet);
    }

    /// <summary>
    /// A null array becomes a zero-length feed, so any null handling is left to the framer.
    /// </summary>
    public void ProcessData(byte[] data) => ProcessData(data, 0, data?.Length ?? 0);
    public void ProcessData(byte[] data, int offset, int length)
    {
        CheckThread();
        framer.Feed(data, offset, length, ProcessPacket);
    }

    public void ProcessPacket(byte[] packet)
    {
        CheckThread();
        ArgumentNullException.ThrowIfNull(packet);
        // The length returned here, not the array length, bounds every later read. The first
        // 16-bit field picks the handler, and unknown types are ignored.
        int length = KvmProtocol.ValidatePacket(packet);
        ReadOnlySpan<byte> data = packet.AsSpan(0, length);
        switch (KvmProtocol.U16(data, 0))
        {
            case ScreenMessage: ProcessScreen(data); break;
            case PictureMessage: ProcessPicture(data); break;
            case CopyMessage: ProcessCopy(data); break;
            case MonitorsMessage: ProcessMonitors(data); break;
            case MonitorsBoundsMessage: ProcessMonitorBounds(data); break;
            case CursorMessage:
                // A cursor packet is exactly 5 bytes, with the cursor id in the last byte.
                Require(data.Length == 5, "Invalid mouse-cursor packet.");
                Cursor = CursorFor(data[4]);
                break;
            case SelectDisplayMessage:
                Require(data.Length == 6, "Invalid display-selection packet.");
                // The server can report a selection on its own, so the selected id is updated and
                // the change announced without sending anything back.
                SelectedMonitorId = KvmProtocol.U16(data, 4);
                MonitorsChanged?.Invoke(this, EventArgs.Empty);
                break;
            case TerminateMessage: ResetSession(); break;
        }
    }

    /// <summary>
    /// DoesNotReturnIf(false) tells the compiler that the condition holds after the call, and
    /// malformed input always surfaces as InvalidDataException.
    /// </summary>
    private static void Require([DoesNotReturnIf(false)] bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }
    internal static void ValidateDimensions(int width, int height)
    {
        // The product is widened to long so that two 16-bit sides cannot overflow before the
        // comparison.
        Require(width > 0 && height > 0 && width <= MaximumDimension && height <= MaximumDimension &&
            (long)width * height <= MaximumPixels, "Desktop/image dimensions exceed the allocation limit.");
    }
    private void ProcessScreen(ReadOnlySpan<byte> data)
    {
        Require(data.Length == 8, "Invalid screen packet.");
        int width = KvmProtocol.U16(data, 4), height = KvmProtocol.U16(data, 6);
        ValidateDimensions(width, height);
        // The coordinate space is about to change, so held input is released before the new bitmap
        // exists.
        ReleasePressedInput();
        hasImage = false;
        desktop?.Dispose();
        // Premultiplied ARGB is the format that GDI+ draws fastest. The new bitmap is cleared to
        // black so unpainted areas match the control background.
        desktop = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(desktop)) g.Clear(Color.Black);
        lastRemotePoint = Point.Empty;
        // The same compression and unpause packets as StartSession are sent again after each
        // resize.
        Emit(KvmProtocol.Compression(60, 1024, 100));
        Emit(KvmProtocol.Pause(false));
        DesktopSizeChanged?.Invoke(this, EventArgs.Empty);
        Invalidate();
    }
    private void ProcessPicture(ReadOnlySpan<byte> data)
    {
        Require(data.Length > 8, "Truncated picture packet.");
        int x = KvmProtocol.U16(data, 4), y = KvmProtocol.U16(data, 6);
        // The image starts after the 8-byte header, which holds the message type and length, then
        // x and y.
        ReadOnlySpan<byte> image = data[8..];
        Size imageSize = KvmImageHeader.ReadSize(image);
        // Size is read from the image header and checked before decoding, so an oversized image is
        // rejected before GDI+ allocates memory for it.
        ValidateDimensions(imageSize.Width, imageSize.Height);
        if (desktop is null || x >= desktop.Width || y >= desktop.Height) return;
        // Tiles are clipped to the desktop. For example, on a 1920-wide desktop a 256-wide tile at
        // x = 1800 draws only 120 columns.
        int width = Math.Min(imageSize.Width, desktop.Width - x);
        int height = Math.Min(imageSize.Height, desktop.Height - y);
        if (width <= 0 || height <= 0) return;
        try
        {
            using MemoryStream stream = new(image.ToArray(), false);
            using Image picture = Image.FromStream(stream, false, true);
            // A decoded size that differs from the parsed header is treated as corrupt, not drawn.
            Require(picture.Size == imageSize, "Decoded image dimensions differ from its header.");
            using Graphics g = Graphics.FromImage(desktop);
            // SourceCopy overwrites pixels, including alpha, instead of blending with what is
            // already there.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.DrawImage(picture, new Rectangle(x, y, width, height), new Rectangle(0, 0, width, height), GraphicsUnit.Pixel);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            throw new InvalidDataException("The KVM tile is not a supported, valid JPEG/PNG image.", ex);
        }
        // hasImage turns true only after a successful draw, which enables input from the first
        // tile on.
        hasImage = true;
        Invalidate();
        FrameReady?.Invoke(this, EventArgs.Empty);
    }
    private void ProcessCopy(ReadOnlySpan<byte> data)
    {
        Require(data.Length == 16, "Invalid copy packet.");
        int sourceX = KvmProtocol.U16(data, 4), sourceY = KvmProtocol.U16(data, 6);
        int destinationX = KvmProtocol.U16(data, 8), destinationY = KvmProtocol.U16(data, 10);
        int width = KvmProtocol.U16(data, 12), height = KvmProtocol.U16(data, 14);
        ValidateDimensions(width, height);
        if (desktop is null || sourceX >= desktop.Width || sourceY >= desktop.Height ||
            destinationX >= desktop.Width || destinationY >= desktop.Height) return;
        // The width is clipped against both rectangles. For example, on a 1920-wide desktop a
        // 500-wide copy from x = 1800 to x = 100 becomes min(500, min(120, 1820)) = 120.
        width = Math.Min(width, Math.Min(desktop.Width - sourceX, desktop.Width - destinationX));
        height = Math.Min(height, Math.Min(desktop.Height - sourceY, desktop.Height - destinationY));
        if (width <= 0 || height <= 0) return;
        using Bitmap snapshot = desktop.Clone(new Rectangle(sourceX, sourceY, width, height), desktop.PixelFormat);
        using Graphics g = Graphics.FromImage(desktop);
        g.CompositingMode = CompositingMode.SourceCopy;
        g.DrawImageUnscaled(snapshot, destinationX, destinationY);
        Invalidate();
        FrameReady?.Invoke(this, EventArgs.Empty);
    }
    private void ProcessMonitors(ReadOnlySpan<byte> data)
    {
        Require(data.Length >= 8, "Truncated monitor list.");
        int count = KvmProtocol.U16(data, 4);
        // Layout is 4 header bytes, a 2-byte count, count 2-byte ids, then a 2-byte selected id.
        // For example, a count of 2 needs exactly 12 bytes, with ids at offsets 6 and 8 and the
        // selection at 10.
        Require(count <= MaximumMonitors && data.Length == 8 + count * 2, "Invalid monitor-list length.");
        ushort[] ids = new ushort[count];
        HashSet<ushort> seen = [];
        for (int i = 0; i < count; i++)
        {
            ids[i] = KvmProtocol.U16(data, 6 + i * 2);
            // HashSet.Add returns false on a repeat, so a duplicate id rejects the whole packet
            // before any state changes.
            Require(seen.Add(ids[i]), "Duplicate monitor ID.");
        }
        monitorIds = ids;
        SelectedMonitorId = KvmProtocol.U16(data, 6 + count * 2);
        PublishMonitors();
    }
    private void ProcessMonitorBounds(ReadOnlySpan<byte> data)
    {
        // After the 4-byte header, each record is 10 bytes: id, x, y, width and height, as 16-bit
        // fields.
        Require((data.Length - 4) % 10 == 0 && (data.Length - 4) / 10 <= MaximumMonitors, "Invalid display-info length.");
        Dictionary<ushort, Rectangle> bounds = [];
        for (int p = 4; p < data.Length; p += 10)
        {
            ushort id = KvmProtocol.U16(data, p);
            // The position fields are cast to short, so monitors left of or above the origin come
            // through as negative. For example, 0xFC18 becomes -1000.
            int x = (short)KvmProtocol.U16(data, p + 2), y = (short)KvmProtocol.U16(data, p + 4);
            int width = KvmProtocol.U16(data, p + 6), height = KvmProtocol.U16(data, p + 8);
            Require(width > 0 && height > 0 && bounds.TryAdd(id, new Rectangle(x, y, width, height)), "Invalid or duplicate monitor bounds.");
        }
        // The existing map is replaced only after every record has passed, so a bad packet leaves
        // the previous bounds in place.
        monitorBounds.Clear();
        foreach (var pair in bounds) monitorBounds.Add(pair.Key, pair.Value);
        PublishMonitors();
    }
    private void PublishMonitors()
    {
        // The order follows the id list once one has arrived. Before that, the monitors known from
        // bounds are listed in ascending id order.
        IEnumerable<ushort> ids = monitorIds.Length == 0 ? monitorBounds.Keys.OrderBy(id => id) : monitorIds;
        monitors = Array.AsReadOnly(ids.Select(id => new DesktopMonitor(id, monitorBounds.TryGetValue(id, out Rectangle bounds) ? bounds : null)).ToArray());
        MonitorsChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// Cursor ids without a mapping, including 3, 7, 12, 14 and 18, fall back to the default arrow.
    /// </summary>
    private static Cursor CursorFor(byte id) => id switch
    {
        1 => Cursors.AppStarting, 2 => Cursors.Cross,
        4 => Cursors.Help, 5 => Cursors.IBeam,
        6 or 15 => Cursors.No,
        8 => Cursors.SizeNESW, 9 => Cursors.SizeNS,
        10 => Cursors.SizeNWSE, 11 => Cursors.SizeWE,
        13 => Cursors.WaitCursor, 16 => Cursors.VSplit,
        17 => Cursors.HSplit,
        19 or 20 => Cursors.SizeAll, _ => Cursors.Default
    };

    /// <summary>
    /// Returns a clone that the caller owns and must dispose, so the live bitmap can keep changing
    /// underneath.
    /// </summary>
    public Bitmap? CaptureFrame() { CheckThread(); return desktop is null ? null : (Bitmap)desktop.Clone(); }
    public bool TryMapToDesktop(Point clientPoint, out Point remote) =>
        DesktopGeometry.TryMap(clientPoint, DesktopViewport, DesktopSize, false, out remote);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (desktop is not null)
        {
            // Nearest-neighbour keeps pixels sharp at 1:1, and bilinear smooths scaling when the
            // image is fitted to the window.
            e.Graphics.InterpolationMode = fitToWindow ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(desktop, DesktopViewport, new Rectangle(Point.Empty, desktop.Size), GraphicsUnit.Pixel);
        }
        base.OnPaint(e);
    }
    private bool FocusedInput => InputAvailable && Focused;
    public override bool PreProcessMessage(ref Message msg)
    {
        if (HandleKeyboardMessage(ref msg)) return true;
        // WM_CHAR and WM_SYSCHAR are swallowed while input is forwarded, so typed characters
        // produce no local text or mnemonic handling.
        if (FocusedInput && msg.Msg is 0x102 or 0x106) return true;
        return base.PreProcessMessage(ref msg);
    }
    protected override void WndProc(ref Message msg)
    {
        // Key-ups (WM_KEYUP, WM_SYSKEYUP) that reach the window directly are handled too. A second
        // key-up for the same key is harmless, because only keys still recorded as pressed emit a
        // release.
        if (msg.Msg is 0x101 or 0x105 && HandleKeyboardMessage(ref msg)) return;
        base.WndProc(ref msg);
    }
    private bool HandleKeyboardMessage(ref Message msg)
    {
        // Handles WM_KEYDOWN, WM_SYSKEYDOWN, WM_KEYUP and WM_SYSKEYUP, so Alt combinations are
        // forwarded as well.
        if (FocusedInput && msg.Msg is 0x100 or 0x104 or 0x101 or 0x105)
        {
            int raw = (int)msg.WParam.ToInt64();
            // The Windows keys, 91 and 92, and any code outside 1 to 255 are left to local
            // handling.
            if (raw is > 0 and <= 255 and not (91 or 92))
            {
                // Bit 24 of lParam is the extended-key flag.
                bool extended = (msg.LParam.ToInt64() & 0x0100_0000L) != 0;
                bool down = msg.Msg is 0x100 or 0x104;
                // Generic Shift (16) is resolved by scan code: 0x36, right Shift, becomes 161, and
                // anything else becomes 160, left Shift.
                if (raw == 16) raw = (msg.LParam.ToInt64() >> 16 & 0xff) == 0x36 ? 161 : 160;
                byte key = (byte)raw;
                if (down) { pressedKeys.Add((key, extended)); Emit(KvmProtocol.Key(key, true, extended)); }
                else if (pressedKeys.Remove((key, extended))) Emit(KvmProtocol.Key(key, false, extended));
                return true;
            }
        }
        return false;
    }
    /// <summary>
    /// While input is forwarded, every key counts as input, so Tab and the arrow keys reach the
    /// remote side instead of moving local focus.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => FocusedInput || base.IsInputKey(keyData);
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only left, right and middle buttons over the mapped desktop area start a press, since
        // ButtonFlag returns 0 for any other button.
        if (!InputAvailable || !TryMapToDesktop(e.Location, out Point remote) || ButtonFlag(e.Button, true) == 0) return;
        Focus();
        // If the control cannot take focus, nothing is sent, so a press never goes out without
        // keyboard tracking.
        if (!Focused) return;
        lastRemotePoint = remote;
        pressedButtons |= e.Button;
        // Mouse capture keeps move and up events coming while the pointer is outside the control.
        Capture = true;
        EmitMouse(1, ButtonFlag(e.Button, true));
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The fourth mapping argument is true only while a button is held. Moves that map to the
        // last sent point are dropped.
        if (!FocusedInput || !DesktopGeometry.TryMap(e.Location, DesktopViewport, DesktopSize, pressedButtons != MouseButtons.None, out Point remote) || lastRemotePoint == remote) return;
        lastRemotePoint = remote;
        EmitMouse(0, 0);
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Only buttons pressed through OnMouseDown send a release. The release goes out even if
        // input has since become unavailable, as long as the session is on.
        if ((pressedButtons & e.Button) == 0) return;
        // If the pointer cannot be mapped, the release is sent at the last known position.
        if (DesktopGeometry.TryMap(e.Location, DesktopViewport, DesktopSize, true, out var remote)) lastRemotePoint = remote;
        pressedButtons &= ~e.Button;
        EmitMouse(2, ButtonFlag(e.Button, false));
        if (pressedButtons == MouseButtons.None) Capture = false;
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (!FocusedInput || !TryMapToDesktop(e.Location, out Point remote)) return;
        lastRemotePoint = remote;
        // The wheel delta is split to fit the 16-bit wheel field. For example, 40000 is sent as
        // 32767 and then 7233.
        for (int remaining = e.Delta; remaining != 0;)
        {
            short chunk = (short)Math.Clamp(remaining, short.MinValue, short.MaxValue);
            EmitMouse(0, 0, chunk); remaining -= chunk;
        }
    }
    /// <summary>
    /// Each button has separate down and up bits. Flag 0 marks a button that is not forwarded.
    /// </summary>
    private static byte ButtonFlag(MouseButtons button, bool down) => button switch
    {
        MouseButtons.Left => (byte)(down ? 2 : 4),
        MouseButtons.Right => (byte)(down ? 8 : 16),
        MouseButtons.Middle => (byte)(down ? 32 : 64),
        _ => (byte)0
    };
    private void EmitMouse(byte action, byte flags, short wheel = 0) =>
        Emit(KvmProtocol.Mouse(action, flags, (ushort)lastRemotePoint.X, (ushort)lastRemotePoint.Y, wheel));
    public void ReleasePressedInput()
    {
        CheckThread();
        if (releasing) return;
        releasing = true;
        try
        {
            (byte Key, bool Extended)[] keys = [.. pressedKeys];
            MouseButtons buttons = pressedButtons;
            pressedKeys.Clear(); pressedButtons = MouseButtons.None;
            foreach ((byte key, bool extended) in keys) Emit(KvmProtocol.Key(key, false, extended));
            foreach (MouseButtons button in new[] { MouseButtons.Left, MouseButtons.Right, MouseButtons.Middle })
                if ((buttons & button) != 0) EmitMouse(2, ButtonFlag(button, false));
            // Dropping capture raises OnMouseCaptureChanged, which finds pressedButtons already
            // empty.
            if (Capture) Capture = false;
        }
        finally { releasing = false; }
    }
    protected override void OnLostFocus(EventArgs e) { ReleasePressedInput(); base.OnLostFocus(e); }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // Losing capture while a button is still held, for example to another window, releases
        // everything.
        if (!Capture && pressedButtons != MouseButtons.None) ReleasePressedInput();
        base.OnMouseCaptureChanged(e);
    }
    protected override void OnEnabledChanged(EventArgs e)
    {
        if (!Enabled) ReleasePressedInput(); base.OnEnabledChanged(e);
    }
    protected override void OnVisibleChanged(EventArgs e)
    {
        if (!Visible) ReleasePressedInput(); base.OnVisibleChanged(e);
    }
    protected override void OnParentChanged(EventArgs e) { base.OnParentChanged(e); TrackOwnerForm(); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); TrackOwnerForm(); }
    /// <summary>
    /// Hooks Deactivate on the containing form, so switching applications releases held input. It
    /// runs on parent change and on handle creation because FindForm can return null before the
    /// control is attached.
    /// </summary>
    private void TrackOwnerForm()
    {
        Form? form = FindForm();
        // The handler is moved from the old form to the new one, so it is never attached twice or
        // left on a previous form.
        if (ReferenceEquals(ownerForm, form)) return;
        if (ownerForm is not null) ownerForm.Deactivate -= OwnerDeactivated;
        ownerForm = form;
        if (ownerForm is not null) ownerForm.Deactivate += OwnerDeactivated;
    }
    private void OwnerDeactivated(object? sender, EventArgs e) => ReleasePressedInput();
    protected override void OnHandleDestroyed(EventArgs e) { ReleasePressedInput(); base.OnHandleDestroyed(e); }
    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check keeps a repeated Dispose from running cleanup again. Releases go
        // out before sessionEnabled turns false so they are still sent.
        if (disposing && !IsDisposed)
        {
            ReleasePressedInput(); sessionEnabled = false;
            if (ownerForm is not null) ownerForm.Deactivate -= OwnerDeactivated;
            ownerForm = null; desktop?.Dispose(); desktop = null; framer.Reset();
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads image width and height from PNG or JPEG header bytes without decoding pixels, so
/// dimensions can be checked before allocation.
/// </summary>
internal static class KvmImageHeader
{
    public static Size ReadSize(ReadOnlySpan<byte> data)
    {
        ReadOnlySpan<byte> png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];
        // 33 bytes cover the 8-byte signature, the chunk length and type, the 13-byte IHDR data
        // and its CRC. Width and height are the big-endian words at offsets 16 and 20.
        if (data.Length >= 33 && data[..8].SequenceEqual(png))
        {
            if (BinaryPrimitives.ReadUInt32BigEndian(data.Slice(8, 4)) != 13 || !data.Slice(12, 4).SequenceEqual("IHDR"u8))
                throw new InvalidDataException("Invalid PNG IHDR.");
            uint width = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(16, 4));
            uint height = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(20, 4));
            if (width > int.MaxValue || height > int.MaxValue) throw new InvalidDataException("PNG dimensions overflow.");
            return new Size((int)width, (int)height);
        }
        // Anything that is not PNG must begin with the JPEG start-of-image marker, FF D8.
        if (data.Length < 4 || data[0] != 0xff || data[1] != 0xd8) throw new InvalidDataException("KVM pictures must be JPEG or PNG.");
        int offset = 2; Size? size = null;
        while (offset < data.Length)
        {
            if (data[offset++] != 0xff) throw new InvalidDataException("Invalid JPEG marker.");
            while (offset < data.Length && data[offset] == 0xff) offset++;
            if (offset == data.Length) break;
            byte marker = data[offset++];
            // Start-of-scan ends the header walk, and by then a frame header must already have
            // given the size.
            if (marker == 0xda) return size ?? throw new InvalidDataException("JPEG has no frame dimensions.");
            if (marker == 0xd9) break;
            // Markers that have no place before the first scan (stuffed zero, a second
            // start-of-image, restart markers) are rejected. An end-of-image marker breaks out and
            // throws as truncated.
            if (marker == 0x00 || marker == 0xd8 || marker is >= 0xd0 and <= 0xd7)
                throw new InvalidDataException("Unexpected JPEG marker before image data.");
            // TEM (0x01) has no length field, so the loop moves straight on to the next marker.
            if (marker == 0x01) continue;
            if (data.Length - offset < 2) break;
            int length = KvmProtocol.U16(data, offset);
            // The length counts its own two bytes, so offset += length lands on the next marker. A
            // length that runs past the data fails here.
            if (length < 2 || length > data.Length - offset) throw new InvalidDataException("Truncated JPEG segment.");
            // C4, C8 and CC share the C0 to CF range but are not frame headers.
            if (marker is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc)
            {
                // Only baseline, extended and progressive Huffman frames are accepted, and only
                // one per image. A length of at least 8 guarantees that the height and width
                // fields lie inside the segment.
                if (marker is not (0xc0 or 0xc1 or 0xc2) || size is not null || length < 8)
                    throw new InvalidDataException("Unsupported JPEG frame type.");
                // The frame header after the length holds precision, then height at +3, then width
                // at +5.
                size = new Size(KvmProtocol.U16(data, offset + 5), KvmProtocol.U16(data, offset + 3));
                DesktopSurface.ValidateDimensions(size.Value.Width, size.Value.Height);
            }
            offset += length;
        }
        throw new InvalidDataException("Truncated JPEG image.");
    }
}
