/*
 * Loads a settings object from the XML file named on the command line, increments its counter,
 * saves it, and then stays running so file changes can be reported. A PersistAndSync joins a
 * FilePersistence, which reads and writes the file, with a FileSynchronizer that watches the same
 * full path. Its Created and Changed events print the objects involved.
 */
using System;
using System.IO;
using PelveRix.IO;

namespace PelveRix.Example
{
    public class Settings
    {
        public string Name = "example";
        public int Counter;

        public override string ToString()
        {
            // The printed messages use this form, for example Name "example" and Counter 2 give
            // "example #2".
            return Name + " #" + Counter;
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <settings.xml>");
                return;
            }

            // The file watcher needs the file's folder, so a bare file name is made a full path.
            string path = Path.GetFullPath(args[0]);
            PersistAndSync<Settings> settings = new PersistAndSync<Settings>(
                new FilePersistence<Settings>(path), new FileSynchronizer<Settings>(path));

            settings.Created += created => Console.WriteLine("created: " + created);
            settings.Changed += (before, after) => Console.WriteLine("changed: " + before + " -> " + after);

            Console.WriteLine("loaded: " + settings.Object);
            // Each run writes the loaded counter plus one, so running twice on one file shows 1
            // and then 2.
            settings.Object.Counter++;
            settings.Save();
            Console.WriteLine("saved: " + settings.Object);

            Console.WriteLine("watching " + path + " for changes; press Enter to end");
            // Blocking here keeps Main from returning while the watcher reports changes made by
            // other programs.
            Console.ReadLine();
        }
    }
}
