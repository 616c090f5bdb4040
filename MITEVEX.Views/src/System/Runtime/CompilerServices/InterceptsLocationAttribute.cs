/*
 * Declares the attribute that C# interceptors use; its constructor ignores both arguments and
 * stores nothing.
 */
namespace System.Runtime.CompilerServices;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
internal sealed class InterceptsLocationAttribute : Attribute
{
    public InterceptsLocationAttribute(int version, string data)
    {
    }
}
