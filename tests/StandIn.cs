/*
 * Holds shared test helpers: signing in as the demo account with the inventory loaded, looking up
 * a device by exact name, and polling a condition. Tests run one at a time across the assembly.
 */
using BrameRia.Mesh;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameRia.Tests;

/// <summary>Signs in to the stand-in server that the README's test command starts (ZYRON_SERVER).</summary>
static class StandIn
{
    /// <summary>
    /// ZYRON_SERVER overrides the local default address.
    /// </summary>
    internal static string Server => Environment.GetEnvironmentVariable("ZYRON_SERVER") ?? "http://127.0.0.1:5280";

    internal static async Task<MeshClient> SignInAsync()
    {
        var client = await Zyron.ConnectAsync(Server, "demo", "zyron-demo", default);
        await client.LoadInventoryAsync(default);
        return client;
    }

    /// <summary>
    /// Single throws unless exactly one device has this name.
    /// </summary>
    internal static MeshNode Node(this MeshClient client, string name) => client.Nodes.Single(node => node.Name == name);

    internal static async Task Until(Func<bool> condition)
    {
        // It checks every 50 ms for about 10 s, then asserts, so a timeout fails the test.
        for (var waited = 0; waited < 10000 && !condition(); waited += 50) await Task.Delay(50);
        Assert.True(condition());
    }
}
