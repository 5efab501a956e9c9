using System.Globalization;
using System.Reflection;

namespace Trinet.Core.IO.Ntfs.Properties
{
    /// <summary>
    /// The NTFS package's message texts, which it keeps internal (in Trinet.Core.IO.Ntfs.Resources,
    /// as methods that fill the values in). Each member hands the package's own text on as a format
    /// string, with placeholders where the values go.
    /// </summary>
    internal static class Resources
    {
        private static readonly MethodInfo streamNotFound = typeof(FileSystem).Assembly
            .GetType("Trinet.Core.IO.Ntfs.Resources")
            .GetMethod("Error_StreamNotFound", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);

        public static CultureInfo Culture
        {
            get { return CultureInfo.CurrentCulture; }
        }

        /// <summary>
        /// Format string with the stream name as {0} and the file path as {1}.
        /// </summary>
        public static string Error_StreamNotFound
        {
            get { return (string)streamNotFound.Invoke(null, new object[] { "{0}", "{1}" }); }
        }
    }
}
