// Stand-in for the SqlServerTypes loader that comes with Microsoft.SqlServer.Types. That loader puts the
// Windows-only native spatial libraries on the path; there are none on this platform, so it does nothing.
namespace SqlServerTypes
{
    public static class Utilities
    {
        public static void LoadNativeAssemblies(string rootApplicationPath)
        {
        }
    }
}
