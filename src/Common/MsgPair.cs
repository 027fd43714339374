namespace HybirdFrameworkDriver.Common;

/// <summary>
/// 消息对
/// </summary>
/// <typeparam name="TReq"></typeparam>
/// <typeparam name="TResp"></typeparam>
public class MsgPair<TReq,TResp>
{
   /// <summary>
   /// 消息响应,初始化未收到响应
   /// </summary>
    private readonly ManualResetEvent _responseEvent;

    public MsgPair()
    {
        _responseEvent = new ManualResetEvent(false);
    }

    /// <summary>
    /// 请求消息
    /// </summary>
    private TReq? _req;

    /// <summary>
    /// Setting a new request drops any older response so GetResp cannot return a reply that belongs
    /// to the previous request.
    /// </summary>
    public TReq? Req
    {
        get => _req;
        set
        {
            _req = value;
            ClearResp();
        }
    }

    /// <summary>
    /// 清空响应
    /// </summary>
    public void ClearResp()
    {
        _resp = default;
        _responseEvent.Reset();
    }


    /// <summary>
    /// 响应消息
    /// </summary>
    private TResp? _resp=default;

    /// <summary>
    /// 设置响应
    /// </summary>
    /// <param name="resp"></param>
    public void SetResp(TResp resp)
    {
        _resp = resp;
        // Stays set until ClearResp, so a GetResp call that starts after this returns at once.
        _responseEvent.Set();
    }

    /// <summary>
    /// 获取响应
    /// </summary>
    /// <param name="timeSpan"></param>
    /// <returns></returns>
    public TResp? GetResp(TimeSpan? timeSpan=null)
    {
        if (timeSpan!=null)
        {
            _responseEvent.WaitOne(timeSpan.Value);
        }
        return _resp;
    }
}
