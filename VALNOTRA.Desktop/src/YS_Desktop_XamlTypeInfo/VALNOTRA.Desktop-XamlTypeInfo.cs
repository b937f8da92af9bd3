/*
 * Declares delegate shapes for XAML type metadata: creating instances, adding to collections and
 * dictionaries, boxing, parsing from strings, getting and setting members, and static
 * initialization.
 */
#pragma warning disable 1591

namespace VALNOTRA.Desktop.YS_Desktop_XamlTypeInfo
{
    internal delegate object Activator();
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object Getter(object instance);
    internal delegate void Setter(object instance, object value);
    internal delegate void StaticInitializer();
}
