/*
 * Shared colours and styling. Apply gives a form the common font, colours and CenterParent
 * placement, and Button makes flat white-on-colour buttons at least 110 by 34.
 */
namespace BrameRia;

static class Theme
{
    internal static readonly Color Ink = Color.FromArgb(31, 41, 55), Muted = Color.FromArgb(100, 110, 124),
        Green = Color.FromArgb(30, 132, 73), Blue = Color.FromArgb(37, 99, 205), Background = Color.FromArgb(246, 248, 250);

    internal static void Apply(Form form)
    {
        form.Font = new("Segoe UI", 9.75f);
        form.BackColor = Background;
        form.ForeColor = Ink;
        // Forms that set StartPosition after calling Apply override this placement, as the main
        // and desktop windows do.
        form.StartPosition = FormStartPosition.CenterParent;
    }

    internal static Button Button(string text, Color colour)
    {
        var button = new Button { Text = text, BackColor = colour, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, AutoSize = true, MinimumSize = new(110, 34), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }
}
