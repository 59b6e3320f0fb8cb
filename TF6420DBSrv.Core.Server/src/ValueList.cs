using System.Collections.Concurrent;

namespace TF6420DBSrv.Core.Server;

/// <summary>
/// Values a client stores between requests, by handle. With randomHandles the handles are drawn
/// at random like the connection handles, otherwise they count up from 1; 0 is never a handle.
/// </summary>
public class ValueList<T>
{
    private readonly ConcurrentDictionary<uint, T> _values = new ConcurrentDictionary<uint, T>();
    private readonly bool _randomHandles;
    private readonly Random _random = new Random();
    private uint _lastHandle;

    public ValueList(bool randomHandles)
    {
        _randomHandles = randomHandles;
    }

    public uint Add(T value)
    {
        uint handle;
        do
        {
            if (_randomHandles)
            {
                lock (_random)
                {
                    handle = (uint)_random.Next(1, int.MaxValue);
                }
            }
            else
            {
                handle = Interlocked.Increment(ref _lastHandle);
            }
        } while (!_values.TryAdd(handle, value));
        return handle;
    }

    /// <summary>
    /// The default of T (null) for an unknown handle.
    /// </summary>
    public T GetValue(uint handle)
    {
        _values.TryGetValue(handle, out T value);
        return value;
    }

    public void Remove(uint handle)
    {
        _values.TryRemove(handle, out _);
    }

    public void Clean()
    {
        _values.Clear();
    }
}
