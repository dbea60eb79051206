/*
 * Holds the warnings present before an edit, keyed by normalised definition id, so that later
 * warnings with the same definition and elements can be flagged as pre-existing. Add stores at
 * most MaxWarnings entries and silently drops the rest. MarkPreExisting checks the failing and
 * additional element ids of each complete warning against the stored entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RvtMcp.Failures;
public sealed class WarningBaseline
{
    public const int MaxWarnings = 20000;
    private readonly Dictionary<string, List<HashSet<long>>> _byDefinition = new(StringComparer.OrdinalIgnoreCase);
    public int Count { get; private set; }
    public void Add(string definitionId, IEnumerable<long> elementIds)
    {
        string key = Normalize(definitionId);
        if (key == null || Count >= MaxWarnings) return;
        if (!_byDefinition.TryGetValue(key, out var sets)) _byDefinition[key] = sets = new();
        sets.Add(new(elementIds ?? Enumerable.Empty<long>())); Count++;
    }
    public bool Contains(string definitionId, IEnumerable<long> elementIds)
    {
        string key = Normalize(definitionId);
        if (key == null || !_byDefinition.TryGetValue(key, out var sets)) return false;
        var ids = new HashSet<long>(elementIds ?? Enumerable.Empty<long>());
        // An element-less warning matches only an element-less entry; otherwise all its ids must
        // fall within a single stored entry. For example, {3} matches a stored {3,4}, but {3,5}
        // does not match separate entries {3} and {5}.
        return ids.Count == 0 ? sets.Any(s => s.Count == 0) : sets.Any(s => s.Count > 0 && ids.IsSubsetOf(s));
    }
    public void MarkPreExisting(IEnumerable<FailureMessage> messages)
    {
        foreach (var m in messages ?? Enumerable.Empty<FailureMessage>())
        {
            if (m != null && m.Severity == "Warning" && m.Complete && !m.TextTruncated
                && Contains(m.DefinitionId, m.FailingElementIds.Concat(m.AdditionalElementIds)))
                m.PreExisting = true;
        }
    }
    private static string Normalize(string definitionId)
    {
        if (string.IsNullOrWhiteSpace(definitionId)) return null;
        string trimmed = definitionId.Trim();
        // GUID ids are rewritten in one canonical form, so different spellings of the same GUID
        // share a key.
        return Guid.TryParse(trimmed, out var guid) ? guid.ToString() : trimmed;
    }
}
