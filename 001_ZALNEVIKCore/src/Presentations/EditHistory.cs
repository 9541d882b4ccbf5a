using System.Collections.Generic;

namespace ZALNEVIK.Core.Presentations;

/// <summary>
/// Undo and redo of whole states: an edit opens with Changed and closes with Commit,
/// so a run of small changes counts as one step.
/// </summary>
public sealed class EditHistory<T> where T : class
{
    /// <summary>
    /// The limit is read only when Changed adds a step.
    /// </summary>
    private int _limit;
    private readonly LinkedList<T> _undo;
    private readonly Stack<T> _redo;
    private T? _committed;
    private bool _open;

    public EditHistory(int limit = 100)
    {
        _limit = limit;
        _undo = new LinkedList<T>();
        _redo = new Stack<T>();
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Starts over from a state, forgetting every step.</summary>
    public void Reset(T state)
    {
        _undo.Clear();
        _redo.Clear();
        _committed = state;
        _open = false;
    }

    /// <summary>An edit begins: the last committed state becomes an undo step, the oldest goes past the limit.</summary>
    public void Changed()
    {
        if (_open)
            return;
        _open = true;
        _redo.Clear();
        // Before the first Reset or Commit nothing is there to keep, yet the edit still opens.
        if (_committed is null)
            return;

        _undo.AddLast(_committed);
        // Past the limit the oldest step goes, so at most limit undo steps remain.
        if (_undo.Count > _limit)
            _undo.RemoveFirst();
    }

    /// <summary>The edit ends at this state.</summary>
    public void Commit(T state)
    {
        _committed = state;
        _open = false;
    }

    /// <summary>The previous state, or null when there is none.</summary>
    public T? Undo(T current)
    {
        // An open edit is closed at the current state first, so undo goes back past the whole
        // edit.
        if (_open)
            Commit(current);
        LinkedListNode<T>? last = _undo.Last;
        if (last is null)
            return null;

        _undo.RemoveLast();
        // The current state goes on redo, so Redo brings back exactly what was undone.
        _redo.Push(current);
        return _committed = last.Value;
    }

    /// <summary>The state undone last, or null when there is none.</summary>
    public T? Redo(T current)
    {
        if (_open)
            Commit(current);
        if (!_redo.TryPop(out T? next))
            return null;

        // The undo side here has no limit: only Changed trims it.
        _undo.AddLast(current);
        return _committed = next;
    }
}
