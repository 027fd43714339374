namespace HybirdFrameworkCore.Autofac.Attribute;

/// <summary>
/// Position of a handler in a pipeline; lower values come first.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class OrderAttribute : System.Attribute
{
    public int Order { get; }

    public OrderAttribute(int order)
    {
        Order = order;
    }
}
