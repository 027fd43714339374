using System.Collections.Concurrent;

namespace HybirdFrameworkDriver.Common;

/// <summary>
/// 消息缓存
/// </summary>
/// <typeparam name="T"></typeparam>
/// <typeparam name="TReq"></typeparam>
/// <typeparam name="TResp"></typeparam>
public class MsgCache<T,TReq, TResp>
{
    /// <summary>
    /// 消息空间
    /// </summary>
    private readonly ConcurrentDictionary<string, MsgPair<TReq, TResp>> _dictionary =
        new ConcurrentDictionary<string, MsgPair<TReq, TResp>>();

    /// <summary>
    /// 往缓存中添加
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    public void Add(string key, dynamic value)
    {
        // The value must at runtime be a MsgPair<TReq, TResp>, otherwise the assignment fails at
        // runtime.
        _dictionary[key] = value;
    }

    /// <summary>
    /// 根据key获取1对1对应关系
    /// </summary>
    /// <param name="key"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public bool TryGet(string key, out MsgPair<TReq, TResp>? value)
    {
        return _dictionary.TryGetValue(key, out value);
    }

    /// <summary>
    /// 移除
    /// </summary>
    /// <param name="key"></param>
    public void Remove(string key)
    {
        _dictionary.Remove(key, out _);
    }

    /// <summary>
    /// The prefix keeps numeric message ids apart from keys added by string through Add.
    /// </summary>
    private static readonly string _msgIdPrefix = "msg_";
    /// <summary>
    /// An existing entry with the same id is replaced.
    /// </summary>
    public void AddByMsgId(int key,MsgPair<TReq, TResp> value)
    {
        _dictionary[_msgIdPrefix + key.ToString()] = value;
    }
    
    public bool TryGetMsgId(int key, out MsgPair<TReq, TResp>? value)
    {
        return _dictionary.TryGetValue(_msgIdPrefix + key.ToString(), out value);
    }

    public void RemoveMsgId(int key)
    {
        _dictionary.Remove(_msgIdPrefix+ key.ToString(), out _);
    }
}
