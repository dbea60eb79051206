/*
 * Answers whether an element id existed before the current operation by pairing a shared live
 * index with per-operation sets of ids added and deleted since the operation began. Callers report
 * each live-index change through RecordAdded and RecordDeleted as it happens, and
 * ExistedBeforeOperation logically reverses those changes, so a deleted id counts as pre-existing
 * and an added one does not. Once the snapshot is incomplete or marked overflowed, every answer is
 * false.
 */
using System;
using System.Collections.Generic;

namespace RvtMcp.Failures;

/// <summary>
/// Immutable current-element snapshot plus operation-local add/delete deltas.
/// The deltas let the server prove what existed before the current request
/// without rebuilding a second full O(elements) identity table per operation.
/// </summary>
public sealed class BeforeEditElementIndex
{
    private readonly FailureElementIndex _index;
    private readonly int _limit;
    private HashSet<long> _addedSinceStart;
    private HashSet<long> _deletedSinceStart;
    private int? _overflowCount;

    internal BeforeEditElementIndex(FailureElementIndex index, int limit)
    {
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _limit = limit;
        // The snapshot starts incomplete when the live index is already incomplete or holds more
        // elements than the limit, for example 12000 elements against a limit of 10000; after
        // that, no deltas are ever recorded.
        IsComplete = index.IsComplete && index.Count <= limit;
    }

    public bool IsComplete { get; private set; }
    public FailureElementIndexStatus Status => _overflowCount.HasValue
        ? new FailureElementIndexStatus { Complete = false, ElementCount = _overflowCount.Value, Limit = _limit }
        : _index.CaptureStatus(_limit);

    internal void RecordDeleted(long id, bool existedInLiveIndex)
    {
        if (!IsComplete || !existedInLiveIndex) return;
        // An id added and then deleted within the same operation cancels out and leaves no trace,
        // so it never reads as pre-existing.
        if (_addedSinceStart != null && _addedSinceStart.Remove(id)) return;
        (_deletedSinceStart ??= new HashSet<long>()).Add(id);
    }

    internal void RecordAdded(long id, bool addedToLiveIndex)
    {
        if (!IsComplete || !addedToLiveIndex) return;
        // Re-adding an id deleted earlier in this operation restores its original state, so the
        // live index again reports it as pre-existing.
        if (_deletedSinceStart != null && _deletedSinceStart.Remove(id)) return;
        (_addedSinceStart ??= new HashSet<long>()).Add(id);
    }

    internal void MarkOverflowed(int elementCount, int limit)
    {
        IsComplete = false;
        _overflowCount = elementCount;
        _addedSinceStart = null;
        _deletedSinceStart = null;
    }

    public bool ExistedBeforeOperation(long id)
    {
        if (!IsComplete) return false;
        if (_deletedSinceStart != null && _deletedSinceStart.Contains(id)) return true;
        return _index.ContainsLive(id) && (_addedSinceStart == null || !_addedSinceStart.Contains(id));
    }
}
