/*
 * Maps uint handles to reference values, with every operation taking the same lock. Add throws on
 * a duplicate handle, GetValue returns null for an unknown one, and Remove ignores missing keys.
 */
namespace TF6420DBSrv.Core.Server.OldApi;

sealed class ReturnValueList<T> where T:class
{
    private readonly Dictionary<uint, T> _returnValueList = new();
    private readonly object _lock = new();

    public void Add(uint handle, T value)
    {
        lock(_lock)
        {
            _returnValueList.Add(handle, value);
        }
    }

    public bool ContainsKey(uint key)
    {
        lock( _lock )
        {
            return _returnValueList.ContainsKey(key);
        }
    }

    public T? GetValue(uint key)
    {
        lock( _lock )
        {
            if (_returnValueList.TryGetValue(key, out var value))
            {
                return value;
            }
        }
        return null;
    }

    public void Remove(uint key)
    {
        lock( _lock)
        {
            _ = _returnValueList.Remove(key);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _returnValueList.Clear();
        }
    }
}
