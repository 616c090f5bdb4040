/*
 * Declares an attribute that may appear several times on one method; its constructor takes a
 * version and a data string but stores neither.
 */
namespace System.Runtime.CompilerServices
{
    [global::System.AttributeUsage(global::System.AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class InterceptsLocationAttribute : global::System.Attribute
    {
        public InterceptsLocationAttribute(int version, string data)
        {

        }
    }
}
