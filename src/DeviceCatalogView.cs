/*
 * Filters and sorts a device list for display. It holds the raw nodes from SetSource and the
 * result read through Visible. Callers set Target, SearchText and OnlineOnly and then call Apply.
 * SortBy also applies, but SetSource does not, so new nodes appear only after the next Apply. A
 * node passes if it matches the scope, the online flag and a case-insensitive substring search.
 * Sorting uses the chosen column or a scope-dependent default, and favorites, aliases and
 * last-opened times all come from DevicePreferences.
 */
using System.Windows.Forms;
using BrameRia.Mesh;
namespace BrameRia;

internal sealed class DeviceCatalogView(DevicePreferences preferences)
{
    readonly DevicePreferences preferences=preferences;
    bool sortDescending;
    IReadOnlyList<MeshNode> source=[];
    List<MeshNode> visible=[];
    /// <summary>
    /// The initial "Default" matches no named case in Apply's switch, so it falls through to the
    /// default ordering, as does any other unknown name.
    /// </summary>
    string sortColumn="Default";

    internal DeviceViewTarget Target{get;set;}=new(DeviceScope.All,"","All devices");
    internal string SearchText{get;set;}="";
    internal IReadOnlyList<MeshNode> Visible=>visible;
    internal IReadOnlyList<MeshNode> Source=>source;
    internal bool OnlineOnly{get;set;}

    internal void SetSource(IReadOnlyList<MeshNode> nodes)=>source=nodes;
    /// <summary>
    /// Choosing the same column again flips the direction, and a new column starts ascending. For
    /// example, Device, Device, Group gives Device ascending, Device descending, then Group
    /// ascending.
    /// </summary>
    internal void SortBy(string column){if(sortColumn==column)sortDescending=!sortDescending; else{sortColumn=column;sortDescending=false;}Apply();}
    internal SortOrder SortOrderFor(string column)=>sortColumn!=column?SortOrder.None:sortDescending?SortOrder.Descending:SortOrder.Ascending;

    internal void Apply()
    {
        // An empty or whitespace-only query skips the text test entirely.
        var query=SearchText.Trim();
        IEnumerable<MeshNode> filtered=source.Where(node=>MatchesScope(node)
            &&(!OnlineOnly||node.AgentConnected)
            &&(query.Length==0
                ||node.Name.Contains(query,StringComparison.OrdinalIgnoreCase)
                ||preferences.Alias(node.Id)?.Contains(query,StringComparison.OrdinalIgnoreCase)==true
                ||node.Hostname.Contains(query,StringComparison.OrdinalIgnoreCase)
                ||node.Address.Contains(query,StringComparison.OrdinalIgnoreCase)
                ||node.GroupName.Contains(query,StringComparison.OrdinalIgnoreCase)
                ||node.Id.Contains(query,StringComparison.OrdinalIgnoreCase)));
        IEnumerable<MeshNode> sorted=sortColumn switch
        {
            "Favorite"=>Order(filtered,node=>preferences.IsFavorite(node.Id)),
            "Device"=>Order(filtered,node=>node.Name,StringComparer.CurrentCultureIgnoreCase),
            "Alias"=>Order(filtered,node=>preferences.Alias(node.Id)??"",StringComparer.CurrentCultureIgnoreCase),
            "Hostname"=>Order(filtered,node=>node.Hostname,StringComparer.CurrentCultureIgnoreCase),
            "Group"=>Order(filtered,node=>node.GroupName,StringComparer.CurrentCultureIgnoreCase),
            "Access"=>Order(filtered,AccessText,StringComparer.CurrentCultureIgnoreCase),
            "LastOpened"=>Order(filtered,node=>preferences.LastOpened(node.Id)??DateTimeOffset.MinValue),
            _=>Target.Scope==DeviceScope.Recent
                ?filtered.OrderByDescending(node=>preferences.LastOpened(node.Id))
                :filtered.OrderByDescending(node=>node.AgentConnected).ThenBy(node=>node.Name,StringComparer.CurrentCultureIgnoreCase)
        };
        // Materialized once, so Visible stays fixed until the next Apply even if preferences
        // change.
        visible=sorted.ToList();
    }

    /// <summary>
    /// Checks desktop support first, then permission, then the view-only flag. The same text drives
    /// the Access column sort.
    /// </summary>
    internal static string AccessText(MeshNode node)=>!node.SupportsDesktop?"Unavailable":
        node.CanDesktop?(node.ViewOnly?"View only":"Control"):"No access";

    /// <summary>
    /// Group scope compares the node's MeshId with Target.Key. All and any unlisted scope match
    /// every node.
    /// </summary>
    bool MatchesScope(MeshNode node)=>Target.Scope switch
    {
        DeviceScope.Online=>node.AgentConnected,
        DeviceScope.Available=>node.CanDesktop,
        DeviceScope.Favorites=>preferences.IsFavorite(node.Id),
        DeviceScope.Recent=>preferences.IsRecent(node.Id),
        DeviceScope.Group=>node.MeshId==Target.Key,
        _=>true
    };

    /// <summary>
    /// Shared by every column sort so the direction toggle applies the same way everywhere. A null
    /// comparer falls back to the key type's default ordering.
    /// </summary>
    IEnumerable<MeshNode> Order<TKey>(IEnumerable<MeshNode> nodes,Func<MeshNode,TKey> selector,IComparer<TKey>? comparer=null)
        =>sortDescending?nodes.OrderByDescending(selector,comparer):nodes.OrderBy(selector,comparer);
}
