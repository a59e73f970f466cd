/*
 * Builds a type name for saved data by removing the version, culture and public-key-token parts
 * from the assembly-qualified name, which leaves the type name and the assembly name.
 */
using System;
using System.Text.RegularExpressions;

namespace SaveIt {
    public static class TypeExtension {
        public static string GetSaveItTypeName ( this Type type ) {
            string qualifiedName = type.AssemblyQualifiedName;

            qualifiedName = Regex.Replace(qualifiedName, @", Version=\d+.\d+.\d+.\d+", string.Empty);
            qualifiedName = Regex.Replace(qualifiedName, @", Culture=\w+", string.Empty);
            qualifiedName = Regex.Replace(qualifiedName, @", PublicKeyToken=\w+", string.Empty);

            return qualifiedName;
        }
    }
}
