// Replaces the maker's general library QuaraNo.Common (types, strings and sequences): written
// from its callers here, not the real library.
using System.Reflection;

namespace QuaraNo.Common
{
    public static class Types
    {
        public static IEnumerable<Type> FindTypesWithInterface(Type interfaceType)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && interfaceType.IsAssignableFrom(t));
        }
    }

    public static class StringExtensions
    {
        public static string LettersDigitsOnly(this string value)
        {
            return new string(value.Where(char.IsLetterOrDigit).ToArray());
        }
    }
}

namespace QuaraNo.Common.Extensions
{
    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }
    }
}

namespace QuaraNo.Common.Mimetypes
{
    public static class MimeTypeHelper
    {
        static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider Provider = new();

        public static string GetMimeType(string filename)
        {
            return Provider.TryGetContentType(filename, out var contentType) ? contentType : "application/octet-stream";
        }
    }
}
