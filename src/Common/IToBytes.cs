namespace HybirdFrameworkDriver.Common;

/// <summary>
/// 可转变为字节数组的接口
/// </summary>
public interface IToBytes
{
   /// <summary>
   /// 将当前对象转变为字节数组
   /// </summary>
   /// <returns></returns>
    byte[] ToBytes();
}
