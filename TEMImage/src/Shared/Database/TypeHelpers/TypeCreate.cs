/*
 * Builds an empty List<X> through reflection when T is exactly IEnumerable<X>, returning the list
 * and X through out parameters. For any other T it returns false with both outputs null.
 */
namespace TEMImage.Shared.Database.TypeHelpers;

public static class TypeCreate
{
    public static bool ListFromEnumerable<T>( out System.Collections.IList? list, out Type? itemType )
    {
        itemType = null;
        list = null;

        if( !TypeIs.Enumerable<T>() )
        {
            return false;
        }

        itemType = typeof( T ).GetGenericArguments()[ 0 ];
        Type listType = typeof( List<> ).MakeGenericType( itemType );
        list = ( System.Collections.IList? ) Activator.CreateInstance( listType );
        if( list is null )
        {
            return false;
        }
        return true;
    }
}
