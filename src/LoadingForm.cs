/*
 * Shows a fixed-size wait dialog. Its caption joins a settable message with the whole seconds
 * elapsed since the form was created. A one-second timer refreshes the caption until the form
 * closes. CenterOn places the dialog over its owner through CenteredLocation, which keeps it
 * inside the owner's screen working area.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;

namespace BrameRia;

sealed class LoadingForm : Form
{
    readonly Label caption;
    readonly System.Windows.Forms.Timer elapsedTimer = new() { Interval = 1000 };
    /// <summary>
    /// Started at construction and never reset, so the seconds count the whole wait, including
    /// across message changes.
    /// </summary>
    readonly Stopwatch elapsed = Stopwatch.StartNew();
    string message = "Loading device inventory";

    internal LoadingForm()
    {
        Theme.Apply(this);
        Text = "Loading";
        ClientSize = new(360, 112);
        MinimumSize = MaximumSize = new(376, 151);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(22, 18, 22, 18),
            RowCount = 2,
            ColumnCount = 1,
            BackColor = Theme.Background,
        };
        layout.RowStyles.Add(new(SizeType.Absolute, 38));
        layout.RowStyles.Add(new(SizeType.Absolute, 24));
        caption = new() { Text = "Loading device inventory...", Dock = DockStyle.Fill, Font = new("Segoe UI Semibold", 11F), ForeColor = Theme.Ink, TextAlign = ContentAlignment.MiddleLeft };
        layout.Controls.Add(caption, 0, 0);
        layout.Controls.Add(new ProgressBar { Dock = DockStyle.Fill, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 24 }, 0, 1);
        Controls.Add(layout);

        elapsedTimer.Tick += (_, _) => UpdateCaption();
        elapsedTimer.Start();
        // Disposing the timer on close stops the ticks that write to the caption.
        FormClosed += (_, _) => elapsedTimer.Dispose();
    }

    internal void SetMessage(string value)
    {
        // UpdateCaption appends its own ellipsis, so trailing dots and spaces are stripped here.
        // "Connecting..." shows as "Connecting... 3 seconds", not with six dots.
        message = value.TrimEnd('.', ' ');
        UpdateCaption();
    }

    void UpdateCaption() => caption.Text = $"{message}... {elapsed.Elapsed.TotalSeconds:0} seconds";

    internal void CenterOn(Form owner)
    {
        // A minimized or disposed owner gives no usable bounds, so the dialog keeps its current
        // location.
        if (owner.IsDisposed || owner.WindowState == FormWindowState.Minimized) return;
        var bounds = owner.RectangleToScreen(owner.ClientRectangle);
        Location = CenteredLocation(bounds, Size, Screen.FromControl(owner).WorkingArea);
    }

    internal static Point CenteredLocation(Rectangle ownerBounds, Size dialogSize, Rectangle workingArea)
    {
        // Example: owner left 100, width 800, dialog width 376 gives x = 100 + 424 / 2 = 312.
        int x = ownerBounds.Left + (ownerBounds.Width - dialogSize.Width) / 2;
        int y = ownerBounds.Top + (ownerBounds.Height - dialogSize.Height) / 2;
        // Math.Clamp throws when min exceeds max. Math.Max keeps the upper bound at or above the
        // lower one, so a dialog wider than the working area is pinned to its left edge.
        x = Math.Clamp(x, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - dialogSize.Width));
        y = Math.Clamp(y, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - dialogSize.Height));
        return new(x, y);
    }
}
