/*
 * Compares two gameplay recipes. HasChanges gives a yes-or-no answer. Describe turns the
 * difference into readable lines: removed and added options, a reorder note, required/optional
 * flips and changed settings, with setting labels taken from GameplaySettingLabels. The two
 * methods share no state and can be called in any order.
 */
namespace FCModHub.Services.Gameplay;

using FCModHub.Models.Gameplay;

public static class GameplayRecipeTuningComparison
{
    /// <summary>
    /// Entry order counts here, so the same options in a new order are a change. Settings are
    /// sorted by key first, so only their contents matter.
    /// </summary>
    public static bool HasChanges(GameplayRecipe source, GameplayRecipe target)
    {
        return !source
                   .Entries
                   .Select(static e =>
                       (e.OptionId, e.Required))
                   .SequenceEqual(
                       target
                           .Entries
                           .Select(static e =>
                               (e.OptionId, e.Required)))
               || !source
                  .Settings
                  .OrderBy(static s => s.Key, StringComparer.Ordinal)
                  .Select(static s => (s.Key, s.Value))
                  .SequenceEqual(
                      target
                          .Settings
                          .OrderBy(
                              static s => s.Key,
                              StringComparer.Ordinal)
                          .Select(static s => (s.Key, s.Value)));
    }

    public static IReadOnlyList<string> Describe(
        GameplayRelease release,
        GameplayRecipe source,
        GameplayRecipe target)
    {
        // Option ids must be unique in the release, and every recipe entry id must be among them;
        // otherwise building this dictionary or a later names[id] lookup throws.
        var names = release
                    .Options
                    .ToDictionary(
                        static o => o.OptionId,
                        static o => o.DisplayName,
                        StringComparer.Ordinal);

        var before = source
                     .Entries
                     .Select(static e => e.OptionId)
                     .ToHashSet(StringComparer.Ordinal);

        var after = target
                    .Entries
                    .Select(static e => e.OptionId)
                    .ToHashSet(StringComparer.Ordinal);

        var changes =
            before.Except(after)
                  .Select(id => "Remove: " + names[id])
                  .Concat(after.Except(before)
                               .Select(id => "Add: " + names[id]))
                  .ToList();

        // The reorder note appears only when both recipes hold exactly the same options. For
        // example, source a,b with target b,a adds it, while any added or removed option
        // suppresses it.
        if (before.SetEquals(after)
            && !source.Entries.Select(static e => e.OptionId)
                      .SequenceEqual(target.Entries.Select(static e => e.OptionId)))
        {
            changes.Add("Use the target recipe's ingredient order.");
        }

        // Only options present in both recipes are checked for a flipped Required flag. Single
        // expects exactly one matching source entry per option.
        foreach (var entry in target.Entries.Where(e => before.Contains(e.OptionId)))
        {
            if (entry.Required != source.Entries
                    .Single(e => e.OptionId == entry.OptionId)
                    .Required)
            {
                changes.Add(
                    names[entry.OptionId] + ": "
                    + (entry.Required
                        ? "required"
                        : "optional"));
            }
        }

        // Duplicate setting keys make ToDictionary throw here and for the target below.
        var sourceSettings = source.Settings.ToDictionary(
            static s => s.Key,
            static s => s.Value,
            StringComparer.Ordinal);

        var targetSettings = target.Settings.ToDictionary(
            static s => s.Key,
            static s => s.Value,
            StringComparer.Ordinal);

        foreach (var key in sourceSettings
                            .Keys
                            .Union(targetSettings.Keys)
                            .OrderBy(
                                static k => k,
                                StringComparer.Ordinal))
        {
            // A key missing on one side reads as null and is shown as unset. For example, a key
            // only in the target with value 2 produces "Label: unset → 2"; lines come out in
            // ordinal key order.
            if (sourceSettings.GetValueOrDefault(key)
                != targetSettings.GetValueOrDefault(key))
            {
                changes.Add(
                    $"{GameplaySettingLabels.ForKey(key)}: {
                        sourceSettings.GetValueOrDefault(key) ?? "unset"
                    } → {
                        targetSettings.GetValueOrDefault(key) ?? "unset"
                    }");
            }
        }

        return changes;
    }
}
