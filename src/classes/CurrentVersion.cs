/*
 * Reads the file version from the running assembly's version resource, used in message box titles.
 */
using System.Diagnostics;
using System.Reflection;

namespace quadeZa.classes
{
    static class CurrentVersion
    {
        public static string GetCurrentVersion
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                // Null when the assembly carries no version resource.
                return fileVersionInfo.FileVersion;
            }
        }
    }
}
