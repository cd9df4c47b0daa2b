using System.IO;
using System.Linq;
using System.Reflection;

namespace ScanOVAL.Additions.EmbeddedResources
{
    public static class ExecutingResources
    {
        /// <summary>
        /// The embedded resource of this assembly whose manifest name ends with name, or null when
        /// there is none.
        /// </summary>
        public static Stream GetStream(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var fullName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name));
            return fullName == null ? null : assembly.GetManifestResourceStream(fullName);
        }
    }
}
