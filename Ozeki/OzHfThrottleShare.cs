namespace Ozeki;

/// <summary>
/// Splits a total speed limit evenly over the downloads registered at the time, and hands every
/// download its new share whenever one registers or leaves.
/// </summary>
internal class OzHfThrottleShare
{
    private readonly object _lock = new();
    private readonly long _total;
    private readonly Dictionary<string, Action<long>> _members = new();

    public OzHfThrottleShare(long total)
    {
        _total = total;
    }

    public void Register(Action<long> setLimit, string name)
    {
        lock (_lock)
        {
            _members[name] = setLimit;
            share();
        }
    }

    public void Leave(string name)
    {
        lock (_lock)
        {
            if (_members.Remove(name))
            {
                share();
            }
        }
    }

    private void share()
    {
        if (_members.Count == 0)
        {
            return;
        }
        // At least one byte a second each, since 0 would mean no limit.
        long each = Math.Max(1, _total / _members.Count);
        foreach (var setLimit in _members.Values)
        {
            setLimit(each);
        }
    }
}
