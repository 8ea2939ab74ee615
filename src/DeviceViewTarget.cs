namespace BrameRia;

internal enum DeviceScope { All, Online, Available, Favorites, Recent, Group }

/// <summary>What the device list shows: a scope, with the group's id as Key for <see cref="DeviceScope.Group"/>.</summary>
internal sealed record DeviceViewTarget(DeviceScope Scope, string Key, string Title)
{
    public override string ToString() => Title;
}
