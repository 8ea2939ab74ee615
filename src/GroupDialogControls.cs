/*
 * Builds the button row shared by the group dialogs: a themed primary button that returns OK and a
 * white Cancel button that returns Cancel, both fixed at 100 by 34. Each form gets both buttons
 * back along with the panel, so it can set AcceptButton and CancelButton and add its own enable
 * rules.
 */
using System.Windows.Forms;
namespace BrameRia;

internal static class GroupDialogControls
{
    internal static (FlowLayoutPanel Buttons,Button Primary,Button Cancel) Buttons(string primaryText,Color primaryColor)
    {
        var panel=new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft, WrapContents=false, Padding=new(0,3,0,3), Margin=Padding.Empty };
        var primary=Theme.Button(primaryText,primaryColor);
        primary.AutoSize=false; primary.MinimumSize=Size.Empty; primary.Size=new(100,34); primary.Margin=new(8,0,0,0);
        primary.DialogResult=DialogResult.OK;
        var cancel=Theme.Button("Cancel",Color.White);
        cancel.AutoSize=false; cancel.MinimumSize=Size.Empty; cancel.Size=new(100,34); cancel.Margin=Padding.Empty;
        cancel.ForeColor=Theme.Ink; cancel.FlatAppearance.BorderSize=1; cancel.FlatAppearance.BorderColor=Color.FromArgb(190,198,208);
        cancel.DialogResult=DialogResult.Cancel;
        // With right-to-left flow the first control added sits at the right edge. The primary
        // button is therefore rightmost with Cancel to its left, spaced by the primary's 8-pixel
        // left margin.
        panel.Controls.AddRange(new Control[]{primary,cancel});
        return (panel,primary,cancel);
    }
}
