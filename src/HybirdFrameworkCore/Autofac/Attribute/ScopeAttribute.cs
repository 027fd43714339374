namespace HybirdFrameworkCore.Autofac.Attribute;

/// <summary>
/// Names the container lifetime scope of a component, such as "InstancePerDependency".
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ScopeAttribute : System.Attribute
{
    public string Scope { get; }

    public ScopeAttribute(string scope)
    {
        Scope = scope;
    }
}
