/*
 * Confirmation dialog for removing a device group. It shows the group's name, a warning that
 * states how many devices go with it, and a box where the user must retype the name. The Remove
 * button carries OK but starts disabled. The TextChanged handler enables it only while the typed
 * text equals the group name, so an OK result follows a match. The caller supplies the device
 * count, and this form only formats it into the warning.
 */
using System.Windows.Forms;
using BrameRia.Mesh;
namespace BrameRia;

internal sealed class DeleteDeviceGroupForm:Form
{
    readonly TextBox confirmation=new() { Dock=DockStyle.Fill, AccessibleName="Confirm device group name" };
    readonly Button remove;

    internal DeleteDeviceGroupForm(MeshGroup group,int deviceCount)
    {
        Theme.Apply(this);
        Text="Remove device group"; ClientSize=new(570,330); MinimumSize=MaximumSize=Size;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; ShowInTaskbar=false;
        var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new(24,20,24,18), ColumnCount=1, RowCount=7 };
        layout.RowStyles.Add(new(SizeType.Absolute,38)); layout.RowStyles.Add(new(SizeType.Absolute,34));
        layout.RowStyles.Add(new(SizeType.Absolute,72)); layout.RowStyles.Add(new(SizeType.Absolute,32));
        layout.RowStyles.Add(new(SizeType.Absolute,38)); layout.RowStyles.Add(new(SizeType.Percent,100));
        layout.RowStyles.Add(new(SizeType.Absolute,42));
        layout.Controls.Add(new Label { Text="Remove device group", Font=new Font("Segoe UI Semibold",14), ForeColor=Color.FromArgb(176,45,45), Dock=DockStyle.Fill },0,0);
        layout.Controls.Add(new Label { Text=group.Name, Font=new Font("Segoe UI Semibold",10.5f), ForeColor=Theme.Ink, Dock=DockStyle.Fill },0,1);
        // Zero devices drops the count clause. Otherwise N0 adds group separators, and the plural
        // "s" is left off only for exactly one: 1 gives "1 device", and 1200 gives "1,200 devices"
        // in an English culture.
        var warning=deviceCount==0
            ?"This permanently removes the group from EltavikDesk. This action cannot be undone."
            :$"This permanently removes the group and all {deviceCount:N0} device{(deviceCount==1?"":"s")} assigned to it from EltavikDesk. This action cannot be undone.";
        layout.Controls.Add(new Label { Text=warning, ForeColor=Color.FromArgb(135,38,38), Dock=DockStyle.Fill, AutoSize=false },0,2);
        layout.Controls.Add(new Label { Text="Type "+group.Name+" to confirm", ForeColor=Theme.Muted, Dock=DockStyle.Fill, TextAlign=System.Drawing.ContentAlignment.MiddleLeft },0,3);
        layout.Controls.Add(confirmation,0,4);
        var (buttons,removeButton,cancel)=GroupDialogControls.Buttons("Remove",Color.FromArgb(176,45,45));
        // Stored in a field so the TextChanged lambda toggles this same button.
        remove=removeButton; remove.Enabled=false;
        layout.Controls.Add(buttons,0,6);
        Controls.Add(layout); AcceptButton=remove; CancelButton=cancel;
        // The comparison is case-sensitive in the current culture and nothing is trimmed, so
        // different casing or a trailing space keeps Remove disabled.
        confirmation.TextChanged+=(_,_)=>remove.Enabled=confirmation.Text.Equals(group.Name,StringComparison.CurrentCulture);
    }
}
