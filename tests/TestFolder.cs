using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// A new empty folder under the system's temporary folder for a test's settings files.
    /// </summary>
    public static class TestFolder
    {
        public static string Create()
        {
            string dir = Path.Combine(Path.GetTempPath(), "MicroscopeTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
