/*
 * Runs the main window. The left list picks a scope or device group, while the search box, the
 * online filter and column clicks set filtering and sorting on a DeviceCatalogView; after each
 * change, ShowDevices redraws the rows from it. ShowInventory rebuilds the scope list with counts
 * on every inventory change, keeping the chosen scope while it still exists. Toolbar actions run
 * through AddAction, which shows a MeshTransportException in the status line instead of letting it
 * escape. The inventory loads when the window is first shown, and closing cancels lifetime and
 * starts disposing the client.
 */
using BrameRia.Mesh;
namespace BrameRia;

/// <summary>The main window: targets on the left, the device list with its search and actions on the right.</summary>
sealed class MainForm : Form
{
    /// <summary>
    /// These names are the column keys, the base of each header's text and the sort keys.
    /// ColumnClick indexes this array, so the order must match the values built in ShowDevices.
    /// </summary>
    static readonly string[] Columns = ["Favorite", "Device", "Alias", "Hostname", "Group", "Access", "LastOpened"];
    readonly MeshClient client;
    readonly DevicePreferences preferences;
    readonly DeviceCatalogView catalog;
    readonly ListBox targets = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, AccessibleName = "Device targets" };
    readonly TextBox search = new() { Width = 260, Margin = new(0, 6, 12, 0), AccessibleName = "Search devices" };
    readonly CheckBox onlineOnly = new() { Text = "Online only", AutoSize = true, Margin = new(0, 8, 12, 0) };
    readonly ListView devices = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
    readonly Label status = new() { Dock = DockStyle.Fill, ForeColor = Theme.Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Cancelled when the form closes. Its token goes to every server call made here, and once it
    /// is cancelled OnUi stops queueing work.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Set while the scope list is rebuilt so that its selection events don't overwrite
    /// catalog.Target.
    /// </summary>
    bool refreshing;

    internal MainForm(MeshClient client, DevicePreferences preferences)
    {
        this.client = client; this.preferences = preferences; catalog = new(preferences);
        Theme.Apply(this);
        Text = "Zyron"; ClientSize = new(1100, 660); StartPosition = FormStartPosition.CenterScreen;
        foreach (var column in Columns) devices.Columns.Add(column, column, column switch { "Favorite" => 70, "Device" or "Hostname" => 170, "Access" => 90, _ => 125 });
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        bar.Controls.Add(new Label { Text = "Search", AutoSize = true, Margin = new(0, 9, 6, 0) }); bar.Controls.Add(search); bar.Controls.Add(onlineOnly);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        AddAction(actions, "Connect", Theme.Green, () => { OpenDesktop(Selected); return Task.CompletedTask; });
        AddAction(actions, "Favorite", Theme.Blue, () => { if (Selected is { } node) { preferences.ToggleFavorite(node.Id); ShowInventory(); } return Task.CompletedTask; });
        AddAction(actions, "Alias", Theme.Blue, () => { EditAlias(); return Task.CompletedTask; });
        AddAction(actions, "Move", Theme.Blue, MoveAsync);
        AddAction(actions, "New group", Theme.Green, CreateGroupAsync);
        AddAction(actions, "Remove group", Color.FromArgb(176, 45, 45), RemoveGroupAsync);
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        right.RowStyles.Add(new(SizeType.Absolute, 40)); right.RowStyles.Add(new(SizeType.Absolute, 46));
        right.RowStyles.Add(new(SizeType.Percent, 100)); right.RowStyles.Add(new(SizeType.Absolute, 28));
        right.Controls.Add(bar, 0, 0); right.Controls.Add(actions, 0, 1); right.Controls.Add(devices, 0, 2); right.Controls.Add(status, 0, 3);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(12), ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 230)); layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.Controls.Add(targets, 0, 0); layout.Controls.Add(right, 1, 0);
        Controls.Add(layout);
        targets.SelectedIndexChanged += (_, _) => { if (!refreshing && targets.SelectedItem is DeviceViewTarget target) { catalog.Target = target; ShowDevices(); } };
        search.TextChanged += (_, _) => { catalog.SearchText = search.Text; ShowDevices(); };
        onlineOnly.CheckedChanged += (_, _) => { catalog.OnlineOnly = onlineOnly.Checked; ShowDevices(); };
        devices.ColumnClick += (_, e) => { catalog.SortBy(Columns[e.Column]); ShowDevices(); };
        devices.ItemActivate += (_, _) => OpenDesktop(Selected);
        client.InventoryChanged += () => OnUi(ShowInventory);
        client.Disconnected += reason => OnUi(() => status.Text = "The server connection ended: " + reason);
        Shown += async (_, _) => await LoadAsync();
        FormClosed += (_, _) => { lifetime.Cancel(); _ = client.DisposeAsync(); };
    }

    /// <summary>
    /// Returns the device behind the first selected row, taken from the Tag set in ShowDevices, or
    /// null when nothing is selected.
    /// </summary>
    MeshNode? Selected => devices.SelectedItems.Count > 0 ? devices.SelectedItems[0].Tag as MeshNode : null;

    void OnUi(Action action) { if (!lifetime.IsCancellationRequested && IsHandleCreated) BeginInvoke(action); }

    void AddAction(FlowLayoutPanel panel, string text, Color colour, Func<Task> action)
    {
        var button = Theme.Button(text, colour);
        // Only transport failures are caught and shown in the status line.
        button.Click += async (_, _) => { try { await action(); } catch (MeshTransportException ex) { status.Text = ex.Message; } };
        panel.Controls.Add(button);
    }

    async Task LoadAsync()
    {
        // The form stays disabled while the loading window is up. The finally block re-enables the
        // form and closes the loading window even when loading fails, and the using statement then
        // disposes it.
        using var loading = new LoadingForm();
        loading.Show(this); loading.CenterOn(this); loading.SetMessage("Loading device inventory");
        Enabled = false;
        try { await client.LoadInventoryAsync(lifetime.Token); status.Text = $"Signed in. {client.Nodes.Count} devices in {client.Groups.Count} groups."; }
        catch (MeshTransportException ex) { status.Text = "The device inventory could not be loaded: " + ex.Message; }
        finally { Enabled = true; loading.Close(); }
    }

    void ShowInventory()
    {
        var nodes = client.Nodes;
        var ids = nodes.Select(node => node.Id).ToArray();
        // Group targets carry the group id as Key. Every title includes a live count; for example,
        // Online counts the nodes whose agent is connected.
        DeviceViewTarget[] list = [new(DeviceScope.All, "", $"All devices ({nodes.Count})"), new(DeviceScope.Online, "", $"Online ({nodes.Count(node => node.AgentConnected)})"),
            new(DeviceScope.Available, "", $"Available ({nodes.Count(node => node.CanDesktop)})"), new(DeviceScope.Favorites, "", $"Favorites ({preferences.FavoriteCount(ids)})"),
            new(DeviceScope.Recent, "", $"Recent ({preferences.RecentCount(ids)})"),
            .. client.Groups.Select(group => new DeviceViewTarget(DeviceScope.Group, group.Id, $"{group.Name} ({nodes.Count(node => node.MeshId == group.Id)})"))];
        catalog.SetSource(nodes);
        // Targets are matched by Scope and Key rather than by record equality, because titles
        // carry counts that change between refreshes. If the chosen group is gone, the view falls
        // back to All devices.
        catalog.Target = list.FirstOrDefault(target => target.Scope == catalog.Target.Scope && target.Key == catalog.Target.Key) ?? list[0];
        // Clearing and refilling the list raises selection changes, which the handler ignores
        // until the new target is selected.
        refreshing = true;
        targets.BeginUpdate(); targets.Items.Clear(); targets.Items.AddRange(list); targets.SelectedItem = catalog.Target; targets.EndUpdate();
        refreshing = false;
        ShowDevices();
    }

    void ShowDevices()
    {
        // Rows are rebuilt as new items, so the selection is remembered by device id and restored
        // on the matching new row.
        var selected = Selected?.Id;
        catalog.Apply();
        devices.BeginUpdate(); devices.Items.Clear();
        foreach (var node in catalog.Visible)
            devices.Items.Add(new ListViewItem([preferences.IsFavorite(node.Id) ? "\u2605" : "", node.Name, preferences.Alias(node.Id) ?? "", node.Hostname, node.GroupName,
                DeviceCatalogView.AccessText(node), preferences.LastOpened(node.Id)?.ToString("g") ?? ""]) { Tag = node, ForeColor = node.AgentConnected ? Theme.Ink : Theme.Muted, Selected = node.Id == selected });
        // Header text is rebuilt from the column Name each time, so sort arrows replace each other
        // instead of piling up.
        foreach (ColumnHeader column in devices.Columns)
            column.Text = column.Name + catalog.SortOrderFor(column.Name) switch { SortOrder.Ascending => " \u25B2", SortOrder.Descending => " \u25BC", _ => "" };
        devices.EndUpdate();
    }

    void OpenDesktop(MeshNode? node)
    {
        if (node is null || !node.CanDesktop) { status.Text = "Choose a device whose desktop is open to you."; return; }
        new DesktopForm(client, node, preferences).Show(this);
        // Opening a desktop records the device as recent, so the target counts are rebuilt.
        ShowInventory();
    }

    void EditAlias()
    {
        if (Selected is not { } node) { status.Text = "Choose a device first."; return; }
        using var dialog = new AliasForm(node, preferences.Alias(node.Id) ?? "");
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        preferences.SetAlias(node.Id, dialog.Alias);
        ShowDevices();
    }

    async Task MoveAsync()
    {
        if (Selected is not { } node) { status.Text = "Choose a device first."; return; }
        // The device's current group is left out of the choices.
        using var dialog = new MoveDeviceForm(node, client.Groups.Where(group => group.Id != node.MeshId).ToList());
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedGroup is not { } group) return;
        status.Text = $"Moving {node.Name}...";
        await client.MoveNodeAsync(node, group, lifetime.Token);
        status.Text = $"{node.Name} moved to {group.Name}.";
    }

    async Task CreateGroupAsync()
    {
        using var dialog = new CreateDeviceGroupForm();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        status.Text = $"Creating {dialog.GroupName}...";
        await client.CreateGroupAsync(dialog.GroupName, lifetime.Token);
        status.Text = $"Group {dialog.GroupName} created.";
    }

    async Task RemoveGroupAsync()
    {
        // Works only when a group target is selected on the left and that group is still in the
        // client's list.
        if (targets.SelectedItem is not DeviceViewTarget { Scope: DeviceScope.Group } target || client.Groups.FirstOrDefault(group => group.Id == target.Key) is not { } group)
        { status.Text = "Choose a device group on the left first."; return; }
        using var dialog = new DeleteDeviceGroupForm(group, client.Nodes.Count(node => node.MeshId == group.Id));
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        status.Text = $"Removing {group.Name}...";
        await client.DeleteGroupAsync(group, lifetime.Token);
        status.Text = $"Group {group.Name} removed.";
    }
}

/// <summary>
/// A modal dialog for editing one device's alias. The caller reads Alias after an OK result.
/// </summary>
internal sealed class AliasForm:Form
{
    readonly TextBox alias=new() { Dock=DockStyle.Fill, MaxLength=128, AccessibleName="Device alias" };
    /// <summary>
    /// Surrounding spaces are trimmed, so whitespace alone yields an empty alias.
    /// </summary>
    internal string Alias=>alias.Text.Trim();

    internal AliasForm(MeshNode node,string current)
    {
        Theme.Apply(this);
        // Setting both limits to the current Size fixes the window's size.
        Text="Device alias"; ClientSize=new(500,210); MinimumSize=MaximumSize=Size;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; ShowInTaskbar=false;
        alias.Text=current;
        var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new(24,20,24,18), ColumnCount=1, RowCount=4 };
        layout.RowStyles.Add(new(SizeType.Absolute,34)); layout.RowStyles.Add(new(SizeType.Absolute,34));
        layout.RowStyles.Add(new(SizeType.Percent,100)); layout.RowStyles.Add(new(SizeType.Absolute,42));
        layout.Controls.Add(new Label { Text=node.Name, Font=new Font("Segoe UI Semibold",14), ForeColor=Theme.Ink, Dock=DockStyle.Fill },0,0);
        layout.Controls.Add(new Label { Text="Alias (empty clears it)", ForeColor=Theme.Muted, Dock=DockStyle.Fill, TextAlign=ContentAlignment.MiddleLeft },0,1);
        layout.Controls.Add(alias,0,2);
        var (buttons,save,cancel)=GroupDialogControls.Buttons("Save",Theme.Green);
        layout.Controls.Add(buttons,0,3);
        // Enter presses Save and Escape presses Cancel.
        Controls.Add(layout); AcceptButton=save; CancelButton=cancel;
    }
}
