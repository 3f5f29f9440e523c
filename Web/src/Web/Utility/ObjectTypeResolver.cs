using System;
using System.Linq;
using System.Reflection;

namespace Web.Utility
{
    public static class ObjectTypeResolver
    {
        /// <summary>
        /// Finds a type by full (or assembly-qualified) name, else by simple name, in the loaded
        /// assemblies. Null when none matches.
        /// </summary>
        public static Type ResolveTypeByName(string typeName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            return Type.GetType(typeName)
                ?? assemblies.Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null)
                ?? assemblies.SelectMany(LoadableTypes).FirstOrDefault(t => t.Name == typeName);
        }

        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
