/*
 * Dialog for choosing a destination group for one device. The caller's list fills a drop-down that
 * shows each group by Name, and the first entry is preselected. SelectedGroup returns the chosen
 * MeshGroup once the dialog closes. With an empty list nothing is selected and Move is disabled,
 * leaving only Cancel.
 */
using System.Windows.Forms;
using BrameRia.Mesh;
namespace BrameRia;

internal sealed class MoveDeviceForm:Form
{
    readonly ComboBox groups=new() { Dock=DockStyle.Fill, DropDownStyle=ComboBoxStyle.DropDownList, AccessibleName="Destination device group" };
    /// <summary>
    /// The as cast yields null when no item is selected.
    /// </summary>
    internal MeshGroup? SelectedGroup=>groups.SelectedItem as MeshGroup;

    internal MoveDeviceForm(MeshNode node,IReadOnlyList<MeshGroup> destinations)
    {
        Theme.Apply(this);
        Text="Move device"; ClientSize=new(520,245); MinimumSize=MaximumSize=Size;
        FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=MinimizeBox=false; ShowInTaskbar=false;
        groups.DisplayMember=nameof(MeshGroup.Name);
        // Items hold the MeshGroup objects themselves, so SelectedGroup casts them back without a
        // lookup, and DisplayMember makes them show by Name.
        groups.Items.AddRange(destinations.Cast<object>().ToArray());
        if(groups.Items.Count>0)groups.SelectedIndex=0;
        var layout=new TableLayoutPanel { Dock=DockStyle.Fill, Padding=new(24,20,24,18), ColumnCount=1, RowCount=6 };
        layout.RowStyles.Add(new(SizeType.Absolute,34)); layout.RowStyles.Add(new(SizeType.Absolute,32));
        layout.RowStyles.Add(new(SizeType.Absolute,30)); layout.RowStyles.Add(new(SizeType.Absolute,38));
        layout.RowStyles.Add(new(SizeType.Percent,100)); layout.RowStyles.Add(new(SizeType.Absolute,42));
        layout.Controls.Add(new Label { Text="Move to device group", Font=new Font("Segoe UI Semibold",14), ForeColor=Theme.Ink, Dock=DockStyle.Fill },0,0);
        layout.Controls.Add(new Label { Text=node.Name, Font=new Font("Segoe UI Semibold",10), ForeColor=Theme.Blue, Dock=DockStyle.Fill },0,1);
        layout.Controls.Add(new Label { Text="Destination group", ForeColor=Theme.Muted, Dock=DockStyle.Fill, TextAlign=System.Drawing.ContentAlignment.MiddleLeft },0,2);
        layout.Controls.Add(groups,0,3);
        var (buttons,move,cancel)=GroupDialogControls.Buttons("Move",Theme.Green);
        // Checked only once, since the constructor never changes the item list after filling it.
        move.Enabled=groups.Items.Count>0;
        layout.Controls.Add(buttons,0,5);
        Controls.Add(layout); AcceptButton=move; CancelButton=cancel;
    }
}
