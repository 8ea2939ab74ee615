namespace BrameRia;

static class Zyron
{
    /// <summary>Opens the control channel with the sign-in header and returns the client once the server has accepted it.</summary>
    internal static async Task<Mesh.MeshClient> ConnectAsync(string server, string username, string password, CancellationToken ct)
    {
        if (!Uri.TryCreate(server, UriKind.Absolute, out var address)) throw new Mesh.MeshTransportException("The server address is not valid: " + server);
        var client = new Mesh.MeshClient(address);
        try { await client.SignInAsync(username, password, ct); return client; }
        catch { await client.DisposeAsync(); throw; }
    }
}
