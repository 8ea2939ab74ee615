/*
 * Keeps per-device settings keyed by node id: favorites, last-opened times, clipboard targets,
 * aliases and monitor numbers. Load builds an instance from a JSON file under the user's local
 * application data and skips blank keys and values. Each mutating method changes memory first and
 * then rewrites the whole file through Save. An instance loaded with persistence off has no path,
 * so the same methods work purely in memory. All keys compare ordinally, so ids that differ only
 * in case are kept apart.
 */
namespace BrameRia;

sealed class DevicePreferences
{
    /// <summary>
    /// Cap on remembered recent entries: TouchRecent trims to it, and Load reads at most this many.
    /// </summary>
    const int RecentLimit = 100;
    readonly string? path;
    readonly HashSet<string> favorites = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTimeOffset> recent = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> clipboardTargets = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> aliases = new(StringComparer.Ordinal);
    readonly Dictionary<string, ushort> monitors = new(StringComparer.Ordinal);

    DevicePreferences(string? path) => this.path = path;

    internal static DevicePreferences Load(bool persistent = true)
    {
        // With persistence off the instance has no path. Otherwise it carries the file path even
        // when the file is missing, so the first change creates the file.
        if (!persistent) return new(null);
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Eltavik", "BrameRia");
        var file = Path.Combine(directory, "devices.json");
        var result = new DevicePreferences(file);
        try
        {
            if (!File.Exists(file)) return result;
            // The catch below swallows any read or parse failure and keeps the sections already
            // copied, so a damaged file gives partial or empty preferences instead of an
            // exception.
            var data = System.Text.Json.JsonSerializer.Deserialize<State>(File.ReadAllText(file));
            if (data?.Favorites is not null)
                foreach (var id in data.Favorites.Where(id => !string.IsNullOrWhiteSpace(id))) result.favorites.Add(id);
            // Save writes recent entries newest first, so taking the first RecentLimit items keeps
            // the newest. A repeated node id overwrites the earlier time.
            if (data?.Recent is not null)
                foreach (var item in data.Recent.Where(item => !string.IsNullOrWhiteSpace(item.NodeId)).Take(RecentLimit))
                    result.recent[item.NodeId] = item.OpenedAt;
            // Clipboard targets and aliases drop entries with a blank key or value and store the
            // value trimmed, which matches what the setters accept.
            if (data?.ClipboardTargets is not null)
                foreach (var item in data.ClipboardTargets.Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value)))
                    result.clipboardTargets[item.Key] = item.Value.Trim();
            if (data?.Aliases is not null)
                foreach (var item in data.Aliases.Where(item => !string.IsNullOrWhiteSpace(item.Key) && !string.IsNullOrWhiteSpace(item.Value)))
                    result.aliases[item.Key] = item.Value.Trim();
            // Monitor numbers need only a non-blank key; any ushort value is kept.
            if (data?.Monitors is not null)
                foreach (var item in data.Monitors.Where(item => !string.IsNullOrWhiteSpace(item.Key)))
                    result.monitors[item.Key] = item.Value;
        }
        catch { }
        return result;
    }

    internal bool IsFavorite(string nodeId) => favorites.Contains(nodeId);
    internal bool IsRecent(string nodeId) => recent.ContainsKey(nodeId);
    internal DateTimeOffset? LastOpened(string nodeId) => recent.TryGetValue(nodeId, out var value) ? value : null;
    /// <summary>
    /// Only ids in the given set are counted, so stored entries for nodes that are no longer listed
    /// don't raise the total.
    /// </summary>
    internal int FavoriteCount(IEnumerable<string> validIds) => validIds.Count(favorites.Contains);
    internal int RecentCount(IEnumerable<string> validIds) => validIds.Count(recent.ContainsKey);
    internal string? ClipboardTarget(string nodeId) => clipboardTargets.TryGetValue(nodeId, out var value) ? value : null;
    internal string? Alias(string nodeId) => aliases.TryGetValue(nodeId, out var value) ? value : null;
    internal ushort? Monitor(string nodeId) => monitors.TryGetValue(nodeId, out var value) ? value : null;

    /// <summary>
    /// Adds the id when absent and removes it otherwise. Returns true exactly when the id is now a
    /// favorite.
    /// </summary>
    internal bool ToggleFavorite(string nodeId)
    {
        var added = favorites.Add(nodeId);
        if (!added) favorites.Remove(nodeId);
        Save();
        return added;
    }

    internal void TouchRecent(string nodeId)
    {
        // Stamps the current time, then drops everything past the newest RecentLimit entries. For
        // example, with 100 distinct ids stored, touching a new id removes the single oldest one.
        recent[nodeId] = DateTimeOffset.Now;
        foreach (var old in recent.OrderByDescending(pair => pair.Value).Skip(RecentLimit).ToArray()) recent.Remove(old.Key);
        Save();
    }

    internal void SetClipboardTarget(string nodeId, string target)
    {
        // A blank or whitespace-only value clears the setting instead of storing it.
        if (string.IsNullOrWhiteSpace(target)) clipboardTargets.Remove(nodeId);
        else clipboardTargets[nodeId] = target.Trim();
        Save();
    }

    internal void SetAlias(string nodeId, string alias)
    {
        if (string.IsNullOrWhiteSpace(alias)) aliases.Remove(nodeId);
        else aliases[nodeId] = alias.Trim();
        Save();
    }

    internal void SetMonitor(string nodeId, ushort monitorId)
    {
        monitors[nodeId] = monitorId;
        Save();
    }

    void Save()
    {
        // Instances from Load(false) never touch disk.
        if (path is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Every section is sorted, by ordinal key or by time with the newest first, so saving
            // the same state again produces an identical file.
            var data = new State
            {
                Favorites = favorites.OrderBy(id => id, StringComparer.Ordinal).ToList(),
                Recent = recent.OrderByDescending(pair => pair.Value).Select(pair => new RecentItem { NodeId = pair.Key, OpenedAt = pair.Value }).ToList(),
                ClipboardTargets = clipboardTargets.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
                Aliases = aliases.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
                Monitors = monitors.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            };
            // The JSON goes to a side file that is then moved over the target with overwrite, so
            // an interrupted write leaves the previous file in place. Errors are swallowed, so a
            // failed save loses only persistence, not the change in memory.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, path, true);
        }
        catch { }
    }

    /// <summary>
    /// Shape of the JSON file. Every section is nullable, so a file that lacks a section still
    /// loads.
    /// </summary>
    sealed class State
    {
        public List<string>? Favorites { get; set; }
        public List<RecentItem>? Recent { get; set; }
        public Dictionary<string, string>? ClipboardTargets { get; set; }
        public Dictionary<string, string>? Aliases { get; set; }
        public Dictionary<string, ushort>? Monitors { get; set; }
    }

    sealed class RecentItem
    {
        public string NodeId { get; set; } = "";
        public DateTimeOffset OpenedAt { get; set; }
    }
}
