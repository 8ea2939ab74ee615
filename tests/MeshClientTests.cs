/*
 * Tests MeshClient against the server at StandIn.Server. It covers sign-in and the saved
 * installation id, the rights each device takes from its group, and group changes made by one
 * client as seen by a second. Changes reach other clients asynchronously, so these checks poll
 * with StandIn.Until.
 */
using BrameRia.Mesh;

namespace BrameRia.Tests;

public class MeshClientTests
{
    [Fact]
    public async Task SignInIsAcceptedOrRefusedAndKeepsTheInstallationId()
    {
        var refused = await Assert.ThrowsAsync<MeshTransportException>(() => Zyron.ConnectAsync(StandIn.Server, "demo", "wrong", default));
        Assert.Contains("refused", refused.Message);
        // The node id generated and saved on the first connection must be loaded again by the next
        // one.
        await using (var first = await Zyron.ConnectAsync(StandIn.Server, "demo", "zyron-demo", default))
        {
            first.GenerateNodeIdIfMissing("zyrax");
            first.SaveNodeId();
            await using var next = await Zyron.ConnectAsync(StandIn.Server, "demo", "zyron-demo", default);
            Assert.StartsWith("zyrax", next.NodeId);
            Assert.Equal(first.NodeId, next.NodeId);
        }
        // Connecting to local port 9 must fail as a MeshTransportException.
        await Assert.ThrowsAsync<MeshTransportException>(() => Zyron.ConnectAsync("http://127.0.0.1:9", "demo", "zyron-demo", default));
    }

    [Fact]
    public async Task InventoryGivesEachDeviceTheRightsOfItsGroup()
    {
        await using var client = await StandIn.SignInAsync();
        Assert.Equal(new[] { "Control", "View only", "No access", "Unavailable" },
            new[] { "Reception PC", "Lab Bench", "Lobby Kiosk", "Print Server" }.Select(name => DeviceCatalogView.AccessText(client.Node(name))));
        Assert.True(client.Node("Lab Bench").CanDesktop);
        Assert.Equal("Office", client.Node("Reception PC").GroupName);
        // A device with no access is refused for desktop use.
        Assert.Throws<MeshTransportException>(() => client.RequireDesktopNode(client.Node("Lobby Kiosk").Id));
        var soon = new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;
        // Overlapping inventory loads and cookie requests must all finish before the 10 s token
        // expires.
        await Task.WhenAll(client.LoadInventoryAsync(soon), client.LoadInventoryAsync(soon), client.RequestAuthCookiesAsync(soon), client.RequestAuthCookiesAsync(soon));
    }

    [Fact]
    public async Task GroupsAreCreatedFilledAndRemovedWithTheirDevices()
    {
        await using var client = await StandIn.SignInAsync();
        await using var other = await StandIn.SignInAsync();
        var name = "Group " + Guid.NewGuid().ToString("N");
        await client.CreateGroupAsync(name, default);
        await StandIn.Until(() => other.Groups.Any(group => group.Name == name));
        var group = other.Groups.Single(group => group.Name == name);
        Assert.True(group.CanDesktop && !group.ViewOnly);
        await client.MoveNodeAsync(client.Node("Accounts Laptop"), group, default);
        await StandIn.Until(() => other.Node("Accounts Laptop").MeshId == group.Id);
        Assert.Equal(name, other.Node("Accounts Laptop").GroupName);
        var removed = new List<string>();
        // It subscribes just before the deletion, so it counts the removals caused by deleting the
        // group: the moved device, once.
        other.NodeRemoved += removed.Add;
        await client.DeleteGroupAsync(group, default);
        await StandIn.Until(() => other.Groups.All(item => item.Id != group.Id) && other.Nodes.All(node => node.Name != "Accounts Laptop"));
        Assert.Single(removed);
        // Deleting the same group a second time is refused with this message.
        var failure = await Assert.ThrowsAsync<MeshTransportException>(() => client.DeleteGroupAsync(group, default));
        Assert.Equal("Unknown device group.", failure.Message);
    }
}
