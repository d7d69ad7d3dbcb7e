/*
 * Tests FilePersistence on temporary files, both on its own and wrapped in a PersistAndSync. A
 * missing file yields a default object, and a save writes XML elements that a new instance reads
 * back. A broken file gives Retry, and a PersistAndSync over it keeps loading until the file
 * becomes valid. ByteArray returns the raw file bytes, and without a path it throws
 * CriticalException.
 */
using System.IO;
using System.Threading;
using PelveRix.IO;
using Xunit;
using Result = PelveRix.IO.PersistAndSync<PelveRix.Tests.Settings>.PersistResult;

namespace PelveRix.Tests
{
    public class FilePersistenceTests
    {
        [Fact]
        public void MissingFileGivesDefaultAndSaveIsReadBack()
        {
            string path = Files.NewPath();
            PersistAndSync<Settings> first = new PersistAndSync<Settings>(new FilePersistence<Settings>(path));

            // The test Settings has no field initializers, so a default object has a null Name and
            // a zero Counter.
            Assert.Null(first.Object.Name);
            Assert.Equal(0, first.Object.Counter);

            first.Object.Name = "alpha";
            first.Object.Counter = 3;
            first.Save();

            Assert.Contains("<Name>alpha</Name>", File.ReadAllText(path));
            // This assignment compiles only because PersistAndSync converts to the Settings object
            // it holds.
            Settings read = new PersistAndSync<Settings>(new FilePersistence<Settings>(path));
            Assert.Equal("alpha", read.Name);
            Assert.Equal(3, read.Counter);

            // A save that fails to serialize must not leave the file open.
            Assert.Equal(PersistAndSync<object>.PersistResult.Failed, new FilePersistence<object>(path).Save(new Settings()));
            // Opening with FileShare.None throws if any handle to the file is still open, so this
            // line fails the test on a leaked stream.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void BrokenFileIsRetriedUntilItIsValid()
        {
            string path = Files.NewPath();
            File.WriteAllText(path, "<Settings><Name>broken");
            FilePersistence<Settings> persistence = new FilePersistence<Settings>(path);

            Assert.Equal(Result.Retry, persistence.Load(out Settings ignored));
            // The failed load must also release the file, or the rewrite below could not open it.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            PersistAndSync<Settings> loaded = new PersistAndSync<Settings>(persistence);
            File.WriteAllText(path, "<Settings><Name>fixed</Name><Counter>7</Counter></Settings>");

            // Object may still be null while the broken file keeps failing, hence the
            // null-conditional; the poll gives up after 5000 ms.
            Assert.True(SpinWait.SpinUntil(() => loaded.Object?.Name == "fixed", 5000));
            Assert.Equal(7, loaded.Object.Counter);
        }

        [Fact]
        public void ByteArrayReadsTheFileAndNeedsAPath()
        {
            string path = Files.NewPath();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2, 3 }, new FilePersistence<Settings>(path).ByteArray);
            // The parameterless constructor has no path to read from.
            Assert.Throws<CriticalException>(() => new FilePersistence<Settings>().ByteArray);
        }
    }
}
