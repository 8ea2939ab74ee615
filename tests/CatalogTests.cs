using BrameRia.Mesh;

namespace BrameRia.Tests;

public class CatalogTests
{
    static readonly MeshGroup Office = new("mesh//office", "Office", 4294967295), Lab = new("mesh//lab", "Lab", 264);
    static readonly MeshNode[] Nodes =
    [
        new("node//b", "Bravo", "bravo.example", "192.0.2.2", Office.Id, false, true, Office),
        new("node//a", "alpha", "alpha.example", "192.0.2.1", Lab.Id, true, true, Lab),
        new("node//c", "Charlie", "charlie.example", "192.0.2.3", Office.Id, true, true, Office),
        new("node//d", "Delta", "delta.example", "192.0.2.4", Office.Id, true, false, Office),
    ];

    static string[] Names(DeviceCatalogView view) { view.Apply(); return [.. view.Visible.Select(node => node.Name)]; }

    [Fact]
    public void TargetsSearchAndSortChooseAndOrderTheDevices()
    {
        var preferences = DevicePreferences.Load(false);
        var view = new DeviceCatalogView(preferences);
        view.SetSource(Nodes);
        Assert.Equal(new[] { "alpha", "Charlie", "Delta", "Bravo" }, Names(view));
        view.Target = new(DeviceScope.Online, "", "Online");
        Assert.Equal(new[] { "alpha", "Charlie", "Delta" }, Names(view));
        view.Target = new(DeviceScope.Available, "", "Available");
        Assert.Equal(new[] { "alpha", "Charlie" }, Names(view));
        view.Target = new(DeviceScope.Group, Office.Id, "Office");
        Assert.Equal(new[] { "Charlie", "Delta", "Bravo" }, Names(view));
        preferences.ToggleFavorite("node//b");
        view.Target = new(DeviceScope.Favorites, "", "Favorites");
        Assert.Equal(new[] { "Bravo" }, Names(view));
        preferences.TouchRecent("node//d"); preferences.TouchRecent("node//a");
        view.Target = new(DeviceScope.Recent, "", "Recent");
        Assert.Equal(new[] { "alpha", "Delta" }, Names(view));
        Assert.Equal((1, 1), (preferences.FavoriteCount(Nodes.Select(node => node.Id)), preferences.RecentCount(["node//a", "node//x"])));

        view.Target = new(DeviceScope.All, "", "All devices");
        preferences.SetAlias("node//c", "Front desk");
        view.SearchText = " front ";
        Assert.Equal(new[] { "Charlie" }, Names(view));
        view.SearchText = "192.0.2.";
        view.OnlineOnly = true;
        view.SortBy("Device");
        Assert.Equal(SortOrder.Ascending, view.SortOrderFor("Device"));
        Assert.Equal(new[] { "alpha", "Charlie", "Delta" }, Names(view));
        view.SortBy("Device");
        Assert.Equal((SortOrder.Descending, SortOrder.None), (view.SortOrderFor("Device"), view.SortOrderFor("Group")));
        Assert.Equal(new[] { "Delta", "Charlie", "alpha" }, Names(view));
        view.SortBy("Access");
        Assert.Equal(new[] { "Charlie", "Delta", "alpha" }, Names(view));
        Assert.Equal(new[] { "No access", "View only", "Control", "Unavailable" }, Nodes.Select(DeviceCatalogView.AccessText));
    }

    [Fact]
    public void PreferencesAreSavedAndReadBack()
    {
        var id = "node//" + Guid.NewGuid().ToString("N");
        var preferences = DevicePreferences.Load();
        Assert.True(preferences.ToggleFavorite(id));
        preferences.SetAlias(id, "  Till 2 ");
        preferences.SetMonitor(id, 2);
        preferences.TouchRecent(id);
        var again = DevicePreferences.Load();
        Assert.Equal((true, "Till 2", (ushort?)2, true), (again.IsFavorite(id), again.Alias(id), again.Monitor(id), again.LastOpened(id) is not null));
        Assert.False(again.ToggleFavorite(id));
        again.SetAlias(id, " ");
        var cleared = DevicePreferences.Load();
        Assert.Equal((false, null), (cleared.IsFavorite(id), cleared.Alias(id)));
    }

    [Fact]
    public void TheLoadingWindowIsCentredOnItsOwnerWithinTheScreen()
    {
        Assert.Equal(new Point(312, 324), LoadingForm.CenteredLocation(new(100, 100, 800, 600), new(376, 151), new(0, 0, 1280, 800)));
        Assert.Equal(new Point(904, 0), LoadingForm.CenteredLocation(new(1100, -300, 800, 400), new(376, 151), new(0, 0, 1280, 800)));
    }
}
