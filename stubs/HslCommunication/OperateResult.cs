// Stand-in for the HslCommunication library, which no package registry here serves: the result
// types that ModbusTcpMaster reads.
namespace HslCommunication;

/// <summary>
/// Outcome of one operation: IsSuccess, and a Message telling why when it failed.
/// </summary>
public class OperateResult
{
    public bool IsSuccess { get; }

    public string Message { get; }

    public OperateResult(bool isSuccess, string message)
    {
        IsSuccess = isSuccess;
        Message = message;
    }
}

/// <summary>
/// Outcome of an operation that gives a value; Content is default when it failed.
/// </summary>
public class OperateResult<T> : OperateResult
{
    public T Content { get; } = default!;

    public OperateResult(T content) : base(true, "success")
    {
        Content = content;
    }

    public OperateResult(string message) : base(false, message)
    {
    }
}
