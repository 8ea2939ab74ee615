// The stand-in server's own agent for one desktop session: two displays drawn in memory and sent as PNG pictures.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

sealed class Agent(JsonNode node, Peer browser)
{
    const string Glyphs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-.";
    const string Font = "2575565656344436555674647746443455355755722271115255655444475775565555255526564425563656553421672222555575555255775552555522271247755572622761247612165571174616347577122275757757160070000002";
    static readonly (ushort Id, int X, int Y, int Width, int Height)[] Displays = [(1, 0, 0, 800, 600), (2, 800, 0, 640, 480)];
    const int Width = 1440, Height = 600;
    readonly string name = (string)node["name"]!;
    readonly byte[] pixels = Draw((string)node["name"]!);
    ushort selected = 1;
    bool approved;
    string typed = "";

    static byte[] Draw(string name)
    {
        var pixels = new byte[Width * Height * 3];
        foreach (var display in Displays)
        {
            Fill(pixels, display.X, display.Y, display.Width, display.Height, display.Id == 1 ? (36, 84, 150) : (34, 120, 84));
            Text(pixels, display.X + 24, display.Y + 24, $"{name} - display {display.Id}", 4, (255, 255, 255));
        }
        return pixels;
    }

    static void Fill(byte[] pixels, int x, int y, int width, int height, (int R, int G, int B) colour)
    {
        for (int row = Math.Max(0, y); row < Math.Min(Height, y + height); row++)
            for (int column = Math.Max(0, x); column < Math.Min(Width, x + width); column++)
            { int p = (row * Width + column) * 3; pixels[p] = (byte)colour.R; pixels[p + 1] = (byte)colour.G; pixels[p + 2] = (byte)colour.B; }
    }

    static void Text(byte[] pixels, int x, int y, string text, int scale, (int, int, int) colour)
    {
        foreach (var letter in text.ToUpperInvariant())
        {
            var glyph = Glyphs.IndexOf(letter);
            for (int row = 0; glyph >= 0 && row < 5; row++)
                for (int column = 0; column < 3; column++)
                    if (((Font[glyph * 5 + row] - '0') >> (2 - column) & 1) != 0) Fill(pixels, x + column * scale, y + row * scale, scale, scale, colour);
            x += 4 * scale;
        }
    }

    (int X, int Y, int Width, int Height) Screen => Displays.FirstOrDefault(display => display.Id == selected) is { Id: > 0 } d ? (d.X, d.Y, d.Width, d.Height) : (0, 0, Width, Height);

    public async Task HandleAsync(WebSocketMessageType type, byte[] data)
    {
        if (type == WebSocketMessageType.Text)
        {
            if (System.Text.Encoding.UTF8.GetString(data) != "2" || approved) return;
            await browser.SendTextAsync("{\"type\":\"console\",\"msgid\":1}");
            await Task.Delay(1000);
            approved = true;
            Console.WriteLine($"{name}: desktop session approved");
            return;
        }
        for (int offset = 0; offset + 4 <= data.Length;)
        {
            int kind = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset)), size = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset + 2));
            if (size < 4 || offset + size > data.Length) throw new InvalidDataException("Bad desktop packet.");
            await PacketAsync(kind, data.AsSpan(offset + 4, size - 4).ToArray());
            offset += size;
        }
    }

    async Task PacketAsync(int kind, byte[] payload)
    {
        var screen = Screen;
        switch (kind)
        {
            case 11:
                await SendAsync(11, [.. U16((ushort)Displays.Length), .. Displays.SelectMany(display => U16(display.Id)), .. U16(selected)]);
                await SendAsync(82, [.. Displays.SelectMany(display => (byte[])[.. U16(display.Id), .. U16((ushort)display.X), .. U16((ushort)display.Y), .. U16((ushort)display.Width), .. U16((ushort)display.Height)])]);
                break;
            case 12 when payload.Length == 2:
                var id = BinaryPrimitives.ReadUInt16BigEndian(payload);
                if (id != 0xFFFF && Displays.All(display => display.Id != id)) break;
                selected = id;
                await SendAsync(12, U16(id));
                break;
            case 6:
                await SendAsync(7, [.. U16((ushort)screen.Width), .. U16((ushort)screen.Height)]);
                await PictureAsync(0, 0, screen.Width, screen.Height);
                break;
            case 1 when payload.Length == 2:
                Console.WriteLine($"{name}: key {payload[1]} {(payload[0] is 0 or 4 ? "down" : "up")}");
                if (payload[0] is not (0 or 4)) break;
                var key = (char)payload[1];
                if (key == 8 && typed.Length > 0) typed = typed[..^1];
                else if (key is ' ' or >= '0' and <= '9' or >= 'A' and <= 'Z' && typed.Length < 40) typed += key;
                else break;
                Fill(pixels, screen.X + 24, screen.Y + 80, Math.Min(screen.Width - 48, 656), 36, (255, 255, 255));
                Text(pixels, screen.X + 30, screen.Y + 86, typed, 4, (20, 20, 20));
                await PictureAsync(24, 80, Math.Min(screen.Width - 48, 656), 36);
                break;
            case 2 when payload.Length >= 6 && (payload[1] & (2 | 8 | 32)) != 0:
                int x = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(2)), y = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(4));
                if (x >= screen.Width || y >= screen.Height) break;
                Fill(pixels, screen.X + x - 6, screen.Y + y - 6, 13, 13, (250, 200, 40));
                await PictureAsync(Math.Max(0, x - 6), Math.Max(0, y - 6), 13, 13);
                break;
            case 10:
                Console.WriteLine($"{name}: Ctrl+Alt+Del");
                break;
        }
    }

    static byte[] U16(ushort value) => [(byte)(value >> 8), (byte)value];

    Task SendAsync(int kind, byte[] payload) =>
        browser.SendAsync([.. U16((ushort)kind), .. U16((ushort)(payload.Length + 4)), .. payload], WebSocketMessageType.Binary);

    // Sends a part of the selected screen as PNG pictures in strips, each packet under 65,536 bytes.
    async Task PictureAsync(int x, int y, int width, int height)
    {
        var screen = Screen;
        width = Math.Min(width, screen.Width - x); height = Math.Min(height, screen.Height - y);
        int strip = Math.Max(1, 40000 / (width * 3 + 1));
        for (int top = y; top < y + height; top += strip)
            await SendAsync(3, [.. U16((ushort)x), .. U16((ushort)top), .. Png(screen.X + x, screen.Y + top, width, Math.Min(strip, y + height - top))]);
    }

    byte[] Png(int x, int y, int width, int height)
    {
        using var raw = new MemoryStream();
        using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int row = y; row < y + height; row++) { zlib.WriteByte(0); zlib.Write(pixels, (row * Width + x) * 3, width * 3); }
        using var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", [.. U32(width), .. U32(height), 8, 2, 0, 0, 0]);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static byte[] U32(int value) { var bytes = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(bytes, value); return bytes; }

    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
        png.Write(U32(data.Length)); png.Write(body); png.Write(U32((int)~crc));
    }
}
