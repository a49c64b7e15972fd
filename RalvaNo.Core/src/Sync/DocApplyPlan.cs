using RalvaNo.Core.Models;

namespace RalvaNo.Core.Sync;

/// <summary>
/// What a document update changes, item by item and section by section — the exact
/// granularity the follower's selective apply works at.
///
/// <para>
/// <see cref="Items"/> is always the complete projected list, in playlist order; a reorder is
/// a structural change.
/// </para>
/// </summary>
public sealed class DocApplyPlan
{
    /// <summary>
    /// The projected items, states and conflicts are shared by reference with the projection
    /// result, not copied.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public List<MediaItem> Items { get; init; } = new();

    /// <summary>Replace the whole state, as when this peer enters the session.</summary>
    public bool ReplaceAll { get; init; }
    /// <summary>
    /// Ids from the applied list that are absent from the projection.
    /// </summary>
    public List<Guid> Removed { get; } = new();
    public List<MediaItem> Added { get; } = new();
    public List<ItemUpdate> Changed { get; } = new();

    /// <summary>The order changed or items were added — apply as a structural rebuild.</summary>
    public bool OrderChanged { get; set; }

    /// <summary>
    /// The projected settings to apply; null when no carried section changed. A section that
    /// changed is replaced as a whole.
    /// </summary>
    public ProjectSettings? Settings { get; set; }
    /// <summary>Which of <see cref="SyncFieldPolicy.Sections"/> actually changed.</summary>
    public List<string> SettingsSections { get; } = new();

    /// <summary>Per-item sync state — copying, mapped, no input.</summary>
    public Dictionary<Guid, ItemSyncState> ItemStates { get; init; } = new();

    /// <summary>Mismatches the user should see.</summary>
    public List<SyncConflict> Conflicts { get; init; } = new();

    /// <summary>
    /// A plan with only conflicts or item states still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        !ReplaceAll && Removed.Count == 0 && Added.Count == 0 && Changed.Count == 0
        && !OrderChanged && Settings == null;
}

/// <param name="Local">True when the master's delta did not name this item as changed.</param>
public sealed record ItemUpdate(MediaItem Item, ItemChange Change, bool Local);

/// <summary>
/// Plans an update as the difference between the items and settings last applied to the
/// running mix and the projection of the new document — never as a change log applied in order.
///
/// The remote changed ids are what the master's delta said it touched. The sections are the
/// delta's own list of the carried settings sections that differ — the planner also recomputes
/// the difference itself, so a stale or missing list still finds the changed settings rather
/// than leaving them unapplied.
/// </summary>
public static class DocApplyPlanner
{
    /// <summary>
    /// Ids must be unique in both lists; ToDictionary throws on a duplicate in the applied list.
    /// </summary>
    public static DocApplyPlan Plan(
        IReadOnlyList<MediaItem> applied,
        ProjectSettings? appliedSettings,
        ProjectionResult next,
        string name,
        bool replaceAll,
        IReadOnlyCollection<Guid> remoteChangedIds,
        IReadOnlyCollection<string> sections)
    {
        var plan = new DocApplyPlan
        {
            ReplaceAll = replaceAll,
            Name = name,
            Items = next.Items,
            ItemStates = next.ItemStates,
            Conflicts = next.Conflicts,
        };

        // ReplaceAll skips all diffing; Removed, Added and Changed stay empty.
        if (replaceAll)
        {
            // Entering a session is not a remote change — it is the same settled state
            // arriving through the normal pipeline.
            plan.Settings = next.Settings;
            return plan;
        }

        // The two sets are compared by id only.
        var before = applied.ToDictionary(i => i.Id);
        var now = next.Items.Select(i => i.Id).ToHashSet();

        plan.Removed.AddRange(applied.Where(i => !now.Contains(i.Id)).Select(i => i.Id));
        foreach (var item in next.Items)
        {
            if (!before.TryGetValue(item.Id, out var previous))
            {
                plan.Added.Add(item);
                continue;
            }
            var change = ItemChangeClassifier.Classify(previous, item);
            if (change != ItemChange.None)
                plan.Changed.Add(new ItemUpdate(item, change, !remoteChangedIds.Contains(item.Id)));
        }

        // The same id in a different position is the playlist being reordered; added items
        // shift the lists too, and a structural rebuild covers both.
        var surviving = applied.Where(i => now.Contains(i.Id)).Select(i => i.Id).ToList();
        // Both lists hold only ids present on both sides, so removals and additions alone never
        // count as a reorder.
        var incoming = next.Items.Where(i => before.ContainsKey(i.Id)).Select(i => i.Id).ToList();
        // Example: applied A,B,C and next A,C,B gives A,C versus A,C,B; they differ, so the order
        // changed.
        plan.OrderChanged = !surviving.SequenceEqual(incoming) || plan.Added.Count > 0;

        // Settings diff section by section, plus every section the delta itself lists.
        var changedSections = appliedSettings == null
            ? SyncFieldPolicy.Sections.ToList()
            : SyncFieldPolicy.Sections.Where(
                s => SyncFieldPolicy.SectionJson(appliedSettings, s) != SyncFieldPolicy.SectionJson(next.Settings, s)).ToList();
        // Section names from the delta are unioned in without duplicates, even where the JSON
        // compare found no difference.
        foreach (var s in sections)
            if (!changedSections.Contains(s)) changedSections.Add(s);
        if (changedSections.Count > 0)
        {
            // The projection replaces the whole mirrored sections so that local paths and
            // storage refs appear; ship the projected value of every section that differs.
            plan.Settings = next.Settings;
            plan.SettingsSections.AddRange(changedSections);
        }

        return plan;
    }
}
