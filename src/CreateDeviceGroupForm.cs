/*
 * Modal dialog that asks for a name for a new device group and exposes the trimmed text through
 * GroupName. The Create button comes from the shared helper and carries an OK result. Its Click
 * handler and a FormClosing check both refuse to close on OK while the trimmed name is empty.
 */
using System.Windows.Forms;
namespace BrameRia;

internal sealed class CreateDeviceGroupForm:Form
{
    readonly TextBox name=new() { Dock=DockStyle.Fill, MaxLength=128, AccessibleName="Device group name" };
    /// <summary>
    /// Trimmed on every read, so a whitespace-only entry counts as empty. MaxLength 128 limits the
    /// raw text, not the trimmed result.
    /// </summary>
    internal string GroupName=>name.Text.Trim();

    internal CreateDeviceGroupForm()
    {
        Theme.Apply(this);
        // Setting both minimum and maximum to the size just derived from ClientSize stops the
        // dialog from being resized.
        Text="New device group"; ClientSize=new(500,210); MinimumSize=MaximumSize=Size;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; ShowInTaskbar=false;
        var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new(24,20,24,18), ColumnCount=1, RowCount=5 };
        layout.RowStyles.Add(new(SizeType.Absolute,34)); layout.RowStyles.Add(new(SizeType.Absolute,34));
        layout.RowStyles.Add(new(SizeType.Absolute,38)); layout.RowStyles.Add(new(SizeType.Percent,100));
        layout.RowStyles.Add(new(SizeType.Absolute,42));
        layout.Controls.Add(new Label { Text="Create device group", Font=new Font("Segoe UI Semibold",14), ForeColor=Theme.Ink, Dock=DockStyle.Fill },0,0);
        layout.Controls.Add(new Label { Text="Group name", ForeColor=Theme.Muted, Dock=DockStyle.Fill, TextAlign=System.Drawing.ContentAlignment.MiddleLeft },0,1);
        layout.Controls.Add(name,0,2);
        var (buttons,create,cancel)=GroupDialogControls.Buttons("Create",Theme.Green);
        layout.Controls.Add(buttons,0,4);
        Controls.Add(layout); AcceptButton=create; CancelButton=cancel;
        // Setting DialogResult back to None cancels the OK the button would apply. The dialog
        // stays open and focus returns to the empty field.
        create.Click+=(_,_)=>{if(GroupName.Length==0){DialogResult=DialogResult.None;name.Focus();}};
        // Mono ends a modal dialog as soon as the button sets DialogResult, before Click runs: keep it open there too.
        FormClosing+=(_,e)=>{if(DialogResult==DialogResult.OK&&GroupName.Length==0)e.Cancel=true;};
    }
}
