/*
 * Checks the desktop wire format at three levels: KvmProtocol's packet builders and
 * KvmPacketFramer, DesktopGeometry's fitting and point mapping, and DesktopSurface turning packets
 * into a picture. Test packets are built by hand. Each has a 4-byte big-endian header, type then
 * total length, followed by 16-bit big-endian words.
 */
using System.Drawing.Imaging;
using BrameRia.Desktop;

namespace BrameRia.Tests;

public class KvmTests
{
    /// <summary>
    /// Only the fourth byte holds the length. For example, Packet(7, 8, 4) gives [0, 7, 0, 8, 0, 8,
    /// 0, 4].
    /// </summary>
    static byte[] Packet(int type, params int[] words) =>
        [(byte)(type >> 8), (byte)type, 0, (byte)(4 + words.Length * 2), .. words.SelectMany(word => new[] { (byte)(word >> 8), (byte)word })];

    static byte[] Picture(int x, int y, Color colour, int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(colour);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        byte[] body = [.. Packet(3, x, y), .. png.ToArray()];
        // The PNG data can make the packet longer than 255 bytes, so both length bytes are
        // rewritten from the full size.
        body[2] = (byte)(body.Length >> 8); body[3] = (byte)body.Length;
        return body;
    }

    [Fact]
    public void PacketsAreBuiltAndFramedAcrossChunks()
    {
        Assert.Equal(new byte[] { 0, 1, 0, 6, 4, 65 }, KvmProtocol.Key(65, true, true));
        Assert.Equal(new byte[] { 0, 1, 0, 6, 1, 65 }, KvmProtocol.Key(65, false, false));
        // Coordinates are big-endian words: 300 is 0x012C, which gives bytes 1 and 44.
        Assert.Equal(new byte[] { 0, 2, 0, 10, 1, 2, 1, 44, 0, 200 }, KvmProtocol.Mouse(1, 2, 300, 200));
        // The optional fifth value is a signed word. Here -120 becomes 0xFF88, bytes 255 and 136,
        // and the packet grows to 12 bytes.
        Assert.Equal(new byte[] { 0, 2, 0, 12, 0, 0, 0, 5, 0, 6, 255, 136 }, KvmProtocol.Mouse(0, 0, 5, 6, -120));
        Assert.Equal(new byte[] { 0, 5, 0, 10, 1, 60, 4, 0, 0, 100 }, KvmProtocol.Compression(60, 1024, 100));
        Assert.Equal(new byte[] { 0, 12, 0, 6, 255, 255 }, KvmProtocol.SelectDisplay(0xFFFF));
        Assert.Equal(new byte[] { 0, 8, 0, 5, 1 }, KvmProtocol.Pause(true));

        var framer = new KvmPacketFramer();
        var packets = new List<byte[]>();
        byte[] stream = [.. KvmProtocol.Mouse(1, 2, 300, 200), .. KvmProtocol.Command(6), .. KvmProtocol.Key(65, true, false)];
        // The first feed of 3 bytes splits a header. The 5-byte chunks that follow cross packet
        // boundaries, so the framer must keep partial data between calls.
        framer.Feed(stream, 0, 3, packets.Add);
        for (int i = 3; i < stream.Length; i += 5) framer.Feed(stream, i, Math.Min(5, stream.Length - i), packets.Add);
        Assert.Equal(new[] { KvmProtocol.Mouse(1, 2, 300, 200), KvmProtocol.Command(6), KvmProtocol.Key(65, true, false) }, packets);
        // A declared length of 2 is shorter than the 4-byte header.
        Assert.Throws<InvalidDataException>(() => framer.Feed([0, 3, 0, 2], 0, 4, packets.Add));
        // The header declares 9 bytes, but only 5 are present.
        Assert.Throws<InvalidDataException>(() => KvmProtocol.ValidatePacket([0, 3, 0, 9, 1]));
    }

    [Fact]
    public void GeometryFitsTheDesktopAndMapsPointsIntoIt()
    {
        // In fit mode, 800 x 600 is scaled by 500/600 to 667 x 500 and centred, so x = (1000 -
        // 667) / 2 = 166.
        Assert.Equal(new Rectangle(166, 0, 667, 500), DesktopGeometry.Viewport(new(1000, 500), new(800, 600), true));
        // Without fitting, the desktop stays at 1:1 and centred, so it overhangs by 50 above and
        // below.
        Assert.Equal(new Rectangle(100, -50, 800, 600), DesktopGeometry.Viewport(new(1000, 500), new(800, 600), false));
        var viewport = DesktopGeometry.Viewport(new(1000, 500), new(800, 600), true);
        Assert.True(DesktopGeometry.TryMap(new(500, 250), viewport, new(800, 600), false, out var middle));
        Assert.Equal(new Point(400, 300), middle);
        // x = 10 lies left of a viewport that starts at 166, so mapping fails without clamping.
        // With clamping, (10, 900) lands on the nearest pixel, (0, 599).
        Assert.False(DesktopGeometry.TryMap(new(10, 250), viewport, new(800, 600), false, out _));
        Assert.True(DesktopGeometry.TryMap(new(10, 900), viewport, new(800, 600), true, out var clamped));
        Assert.Equal(new Point(0, 599), clamped);
    }

    [Fact]
    public void TheSurfaceDrawsPicturesCopiesAndDisplays()
    {
        using var surface = new DesktopSurface();
        var sent = new List<byte[]>();
        surface.SendPacket += sent.Add;
        surface.StartSession();
        // StartSession sends four packets, and each one's type is read back big-endian from its
        // first two bytes.
        Assert.Equal(new[] { 5, 11, 8, 6 }, sent.Select(packet => packet[1] | packet[0] << 8));
        byte[] stream = [.. Packet(7, 8, 4), .. Picture(2, 1, Color.Red, 2, 1)];
        // The split at 10 falls inside the picture packet's header, which starts at byte 8 after
        // the 8-byte size packet.
        surface.ProcessData(stream, 0, 10);
        surface.ProcessData(stream, 10, stream.Length - 10);
        Assert.Equal(new Size(8, 4), surface.DesktopSize);
        // The 2 x 1 red picture at (2, 1) covers x = 2 and 3, so (3, 1) is red and (4, 1) is still
        // black.
        Assert.Equal((Color.Red.ToArgb(), Color.Black.ToArgb()), (surface.CaptureFrame()!.GetPixel(3, 1).ToArgb(), surface.CaptureFrame()!.GetPixel(4, 1).ToArgb()));
        // Mono's libgdiplus clears the rest of the desktop on a copy, so only the copied pixels are compared.
        surface.ProcessPacket(Packet(4, 2, 1, 5, 3, 2, 1));
        Assert.Equal(Color.Red.ToArgb(), surface.CaptureFrame()!.GetPixel(6, 3).ToArgb());
        surface.ProcessPacket(Packet(11, 2, 1, 2, 2));
        // 0xFFF6 is read as a signed word, -10, which gives the second monitor its negative x.
        surface.ProcessPacket(Packet(82, 1, 0, 0, 800, 600, 2, 0xFFF6, 0, 640, 480));
        Assert.Equal(new[] { new DesktopMonitor(1, new(0, 0, 800, 600)), new DesktopMonitor(2, new(-10, 0, 640, 480)) }, surface.Monitors);
        Assert.Equal(2, surface.SelectedMonitorId);
        // Only monitor ids that have been listed can be selected.
        Assert.Throws<ArgumentOutOfRangeException>(() => surface.SelectMonitor(3));
    }

    [Fact]
    public void TheSurfaceRefusesBadPackets()
    {
        using var surface = new DesktopSurface();
        surface.StartSession();
        // Size packets with a zero or very large dimension are refused. The valid 8 x 4 size that
        // follows lets picture content be checked.
        Assert.Throws<InvalidDataException>(() => surface.ProcessPacket(Packet(7, 0, 600)));
        Assert.Throws<InvalidDataException>(() => surface.ProcessPacket(Packet(7, 20000, 20000)));
        surface.ProcessPacket(Packet(7, 8, 4));
        // Picture data the surface cannot decode as an image is refused.
        Assert.Throws<InvalidDataException>(() => surface.ProcessPacket(Packet(3, 0, 0, 0x4749, 0x4638)));
        Assert.Throws<InvalidDataException>(() => surface.ProcessPacket(Packet(11, 2, 1, 1, 1)));
        Assert.Throws<InvalidDataException>(() => surface.ProcessPacket(Packet(82, 1, 0, 0, 0, 600)));
        // A declared length of 3 is below the header size.
        Assert.Throws<InvalidDataException>(() => surface.ProcessData([0, 7, 0, 3, 0, 0]));
    }
}
