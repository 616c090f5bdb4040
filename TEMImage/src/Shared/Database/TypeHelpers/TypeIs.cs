/*
 * True only when T is IEnumerable<X> itself; types that merely implement it, such as List<X>, give
 * false.
 */
using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Shared.Database.TypeHelpers;

public static class TypeIs
{
    public static bool Enumerable<T>()
    {
        if( typeof( T ).IsGenericType && typeof( T ).GetGenericTypeDefinition() == typeof( IEnumerable<> ) )
        {
            return true;
        }

        return false;
    }
}
