// Stands in for Unity: compiler support types that Unity's own scripting runtime provides.
namespace System.Runtime.CompilerServices
{
    public static class IsExternalInit { }
}
