/*
 * Test fixtures: a Settings class whose defaults are null and zero, and helpers that give each
 * test its own temporary file and a watched instance on it.
 */
using System.IO;
using PelveRix.IO;

namespace PelveRix.Tests
{
    public class Settings
    {
        public string Name;
        public int Counter;
    }

    static class Files
    {
        public static string NewPath()
        {
            // A new temporary directory per call keeps tests from sharing a file or seeing each
            // other's changes.
            return Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.xml");
        }

        public static PersistAndSync<Settings> Watched(string path)
        {
            return new PersistAndSync<Settings>(new FilePersistence<Settings>(path), new FileSynchronizer<Settings>(path));
        }
    }
}
