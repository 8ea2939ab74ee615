/*
 * Holds the desktop view's arithmetic and wire format. DesktopGeometry places the remote desktop
 * inside the control and maps control points back to desktop pixels. KvmPacketFramer cuts an
 * incoming byte stream into packets by their size header, and KvmProtocol validates packets and
 * builds the outgoing ones. Every packet starts with a 4-byte big-endian header, type then total
 * size, so no packet can exceed 65535 bytes.
 */
using System.Buffers.Binary;

namespace BrameRia.Desktop;

/// <summary>A display of the remote desktop; Bounds where the agent has sent them.</summary>
public sealed record DesktopMonitor(ushort Id, Rectangle? Bounds)
{
    public override string ToString() => Bounds is { } b ? $"Display {Id} ({b.Width} x {b.Height})" : $"Display {Id}";
}

static class DesktopGeometry
{
    /// <summary>Where a desktop of this size is drawn in the control: fitted with its aspect kept, or centred at its own size.</summary>
    internal static Rectangle Viewport(Size client, Size desktop, bool fit)
    {
        if (desktop.Width <= 0 || desktop.Height <= 0 || client.Width <= 0 || client.Height <= 0) return Rectangle.Empty;
        // Example: an 800x600 client and a 1600x900 desktop give scale min(0.5, 0.667) = 0.5, so
        // the result is 800x450 at (0, 75). Without fit the scale is 1, and a larger desktop gets
        // negative offsets, which centre it with its edges cut off.
        var scale = fit ? Math.Min((double)client.Width / desktop.Width, (double)client.Height / desktop.Height) : 1;
        int width = Math.Max(1, (int)Math.Round(desktop.Width * scale)), height = Math.Max(1, (int)Math.Round(desktop.Height * scale));
        return new((client.Width - width) / 2, (client.Height - height) / 2, width, height);
    }

    /// <summary>A control point to a desktop point; outside the drawn desktop false, unless clamped into it.</summary>
    internal static bool TryMap(Point point, Rectangle viewport, Size desktop, bool clamp, out Point remote)
    {
        remote = Point.Empty;
        if (viewport.Width <= 0 || viewport.Height <= 0 || desktop.IsEmpty || !clamp && !viewport.Contains(point)) return false;
        // The long cast keeps the product from overflowing int. Continuing the example, point
        // (400, 300) in viewport (0, 75, 800, 450) maps to (800, 450) on the 1600x900 desktop.
        int x = (int)((long)(point.X - viewport.X) * desktop.Width / viewport.Width), y = (int)((long)(point.Y - viewport.Y) * desktop.Height / viewport.Height);
        remote = new(Math.Clamp(x, 0, desktop.Width - 1), Math.Clamp(y, 0, desktop.Height - 1));
        return true;
    }
}

/// <summary>Splits the relay's byte stream into whole packets, across as many calls as they take.</summary>
sealed class KvmPacketFramer
{
    byte[] buffer = new byte[4];
    int count;

    internal void Reset() { buffer = new byte[4]; count = 0; }

    /// <summary>
    /// For example, bytes 00 01 00 06 in one call and two more bytes in the next produce one 6-byte
    /// packet.
    /// </summary>
    internal void Feed(byte[] data, int offset, int length, Action<byte[]> packet)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (offset < 0 || length < 0 || offset + length > data.Length) throw new ArgumentOutOfRangeException(nameof(length));
        while (length > 0)
        {
            // Until the header is complete, only header bytes are taken. After that, the declared
            // size, which equals the resized buffer length, bounds the copy, so bytes of the next
            // packet stay in data for the next pass of the loop.
            int wanted = count < 4 ? 4 : KvmProtocol.U16(buffer, 2);
            int take = Math.Min(wanted - count, length);
            Buffer.BlockCopy(data, offset, buffer, count, take);
            count += take; offset += take; length -= take;
            if (count == 4)
            {
                int size = KvmProtocol.U16(buffer, 2);
                // A declared size below 4 can't hold its own header, so the state is cleared
                // before throwing. A size of exactly 4 completes at once in the check below.
                if (size < 4) { Reset(); throw new InvalidDataException("Invalid desktop packet size."); }
                Array.Resize(ref buffer, size);
            }
            if (count >= 4 && count == buffer.Length)
            {
                // Reset runs before the callback, so a callback that throws leaves the framer
                // clean. The handed-out array is not written again because Reset allocates a new
                // one.
                var whole = buffer;
                Reset();
                packet(whole);
            }
        }
    }
}

/// <summary>The desktop packets: big-endian u16 type, u16 total size, payload.</summary>
static class KvmProtocol
{
    internal static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));

    internal static int ValidatePacket(byte[] packet)
    {
        if (packet.Length < 4 || packet.Length > 65535) throw new InvalidDataException("Invalid desktop packet length.");
        int size = U16(packet, 2);
        return size >= 4 && size <= packet.Length ? size : throw new InvalidDataException("Desktop packet size does not match its data.");
    }

    delegate void Payload(Span<byte> payload);

    static byte[] Packet(int type, int size, Payload? payload = null)
    {
        var packet = new byte[size];
        BinaryPrimitives.WriteUInt16BigEndian(packet, (ushort)type);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)size);
        payload?.Invoke(packet.AsSpan(4));
        return packet;
    }

    internal static byte[] Command(int type) => Packet(type, 4);
    internal static byte[] Pause(bool paused) => Packet(8, 5, p => p[0] = (byte)(paused ? 1 : 0));
    internal static byte[] SelectDisplay(ushort id) => Packet(12, 6, p => BinaryPrimitives.WriteUInt16BigEndian(p, id));
    /// <summary>
    /// The first payload byte encodes the key transition: 0 for down and 1 for up, or 4 for down
    /// and 3 for up on extended keys. The second byte is the key code.
    /// </summary>
    internal static byte[] Key(byte key, bool down, bool extended) => Packet(1, 6, p => { p[0] = (byte)(extended ? (down ? 4 : 3) : (down ? 0 : 1)); p[1] = key; });

    internal static byte[] Compression(int quality, int scaling, int frameTimer) => Packet(5, 10, p =>
    {
        p[0] = 1; p[1] = (byte)Math.Clamp(quality, 1, 100);
        BinaryPrimitives.WriteUInt16BigEndian(p[2..], (ushort)scaling);
        BinaryPrimitives.WriteUInt16BigEndian(p[4..], (ushort)frameTimer);
    });

    /// <summary>
    /// The wheel field is appended only when wheel is nonzero, which makes the packet 12 bytes
    /// instead of 10.
    /// </summary>
    internal static byte[] Mouse(byte action, byte buttons, ushort x, ushort y, short wheel = 0) => Packet(2, wheel == 0 ? 10 : 12, p =>
    {
        p[0] = action; p[1] = buttons;
        BinaryPrimitives.WriteUInt16BigEndian(p[2..], x);
        BinaryPrimitives.WriteUInt16BigEndian(p[4..], y);
        if (wheel != 0) BinaryPrimitives.WriteInt16BigEndian(p[6..], wheel);
    });
}
