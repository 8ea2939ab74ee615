/*
 * Shows one device's remote desktop with a toolbar, the desktop surface and a status line. The
 * surface's outgoing packets go to the session, and session events come back onto the UI thread
 * through OnUi. The session connects when the form is first shown, and it is disconnected and
 * disposed when the form closes. The display list is rebuilt whenever the surface reports
 * monitors, and the device's saved display is restored once.
 */
using BrameRia.Desktop;
using BrameRia.Mesh;
namespace BrameRia;

/// <summary>A device's remote desktop: joins a DesktopSession to a DesktopSurface on the UI thread.</summary>
sealed class DesktopForm : Form
{
    readonly DesktopSession session;
    readonly DesktopSurface surface = new() { Dock = DockStyle.Fill };
    readonly ComboBox displays = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200, Margin = new(0, 8, 12, 0), AccessibleName = "Display" };
    readonly CheckBox fit = new() { Text = "Fit to window", AutoSize = true, Checked = true, Margin = new(0, 10, 12, 0) };
    readonly Label status = new() { Dock = DockStyle.Fill, ForeColor = Theme.Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// listing mutes the display picker's handler while the list is rebuilt. restored makes the
    /// saved display apply only to the first non-empty list.
    /// </summary>
    bool listing, restored;

    internal DesktopForm(MeshClient client, MeshNode node, DevicePreferences preferences)
    {
        Theme.Apply(this);
        Text = $"{preferences.Alias(node.Id) ?? node.Name} - Zyron{(node.ViewOnly ? " (view only)" : "")}"; ClientSize = new(1024, 720); StartPosition = FormStartPosition.CenterScreen;
        session = new(client, node.Id);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        var ctrlAltDel = Theme.Button("Ctrl+Alt+Del", Theme.Blue); var refresh = Theme.Button("Refresh", Theme.Blue);
        bar.Controls.AddRange([ctrlAltDel, refresh, fit, displays]);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new(SizeType.Absolute, 46)); layout.RowStyles.Add(new(SizeType.Percent, 100)); layout.RowStyles.Add(new(SizeType.Absolute, 26));
        layout.Controls.Add(bar, 0, 0); layout.Controls.Add(surface, 0, 1); layout.Controls.Add(status, 0, 2);
        Controls.Add(layout);
        ctrlAltDel.Click += (_, _) => { surface.SendCtrlAltDel(); surface.Focus(); };
        refresh.Click += (_, _) => surface.RequestRefresh();
        fit.CheckedChanged += (_, _) => surface.FitToWindow = fit.Checked;
        displays.SelectedIndexChanged += (_, _) =>
        {
            // Ignoring rebuilds, and the display already shown, keeps the picker from re-sending a
            // selection and rewriting the saved preference.
            if (listing || displays.SelectedItem is not DesktopMonitor monitor || monitor.Id == surface.SelectedMonitorId) return;
            surface.SelectMonitor(monitor.Id); preferences.SetMonitor(node.Id, monitor.Id);
        };
        surface.MonitorsChanged += (_, _) =>
        {
            listing = true;
            displays.Items.Clear(); displays.Items.AddRange([.. surface.Monitors]);
            displays.SelectedItem = surface.Monitors.FirstOrDefault(monitor => monitor.Id == surface.SelectedMonitorId);
            listing = false;
            if (restored || surface.Monitors.Count == 0) return;
            restored = true;
            // A saved id is selected only if it differs from the current display and is still
            // among the reported displays.
            if (preferences.Monitor(node.Id) is { } wanted && wanted != surface.SelectedMonitorId && surface.Monitors.Any(monitor => monitor.Id == wanted)) surface.SelectMonitor(wanted);
        };
        surface.SendPacket += packet => session.SendBinary(packet);
        surface.FrameReady += (_, _) =>
        {
            session.MarkFrameReceived();
            // While the status still begins with Waiting, the first frame replaces it with the
            // connected or view-only text.
            if (status.Text.StartsWith("Waiting")) ShowStatus(session.ViewOnly ? "View only." : "Connected.");
        };
        // ViewOnly is set before StartSession so the surface knows its mode from the start.
        session.Ready += () => OnUi(() => { surface.ViewOnly = session.ViewOnly; surface.StartSession(); surface.Focus(); });
        session.ReceivedBinary += data => OnUi(() =>
        {
            // Malformed desktop data ends the whole session with the parser's message rather than
            // being skipped.
            try { surface.ProcessData(data); }
            catch (InvalidDataException ex) { session.End(ex.Message); }
        });
        session.StatusChanged += text => OnUi(() => ShowStatus(text));
        // The closing reason is shown without the recording notice, and the surface is reset.
        session.Closed += reason => OnUi(() => { status.Text = reason; surface.ResetSession(); });
        preferences.TouchRecent(node.Id);
        Shown += async (_, _) =>
        {
            try { await session.ConnectAsync(); }
            catch (MeshTransportException ex) { if (!IsDisposed) status.Text = ex.Message; }
        };
        FormClosed += async (_, _) => { await session.DisconnectAsync(); await session.DisposeAsync(); };
    }

    void ShowStatus(string text) => status.Text = session.IsRecorded ? text + " This session is recorded." : text;

    /// <summary>
    /// BeginInvoke queues the action without waiting. Events that arrive before the handle exists
    /// or after disposal are dropped.
    /// </summary>
    void OnUi(Action action) { if (IsHandleCreated && !IsDisposed) BeginInvoke(action); }
}
