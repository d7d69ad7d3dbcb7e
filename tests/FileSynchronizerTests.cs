/*
 * Tests FileSynchronizer with two PersistAndSync instances watching one temporary file. A save
 * through one instance must raise Changed on the other with the old and new objects. A file
 * written where none existed must raise Created with its loaded content. A publisher must write
 * its object back after its file is deleted.
 */
using System.IO;
using System.Threading;
using PelveRix.IO;
using Xunit;
using Result = PelveRix.IO.PersistAndSync<PelveRix.Tests.Settings>.PersistResult;

namespace PelveRix.Tests
{
    public class FileSynchronizerTests
    {
        [Fact]
        public void SaveThroughOneRaisesChangedOnTheOther()
        {
            string path = Files.NewPath();
            // The file exists before both watchers start, so each of them loads Counter 1 as its
            // starting object.
            new FilePersistence<Settings>(path).Save(new Settings { Counter = 1 });
            PersistAndSync<Settings> writer = Files.Watched(path);
            PersistAndSync<Settings> reader = Files.Watched(path);
            Settings before = null, after = null;
            ManualResetEventSlim changed = new ManualResetEventSlim();
            // The watcher may fire more than once for one save, so only the first before and after
            // pair is kept.
            reader.Changed += (b, a) => { if (!changed.IsSet) { before = b; after = a; changed.Set(); } };

            writer.Object.Counter = 2;
            writer.Save();

            Assert.True(changed.Wait(5000));
            Assert.Equal(1, before.Counter);
            Assert.Equal(2, after.Counter);
        }

        [Fact]
        public void NewFileRaisesCreatedWithTheLoadedObject()
        {
            string path = Files.NewPath();
            PersistAndSync<Settings> watcher = Files.Watched(path);
            Settings created = null;
            ManualResetEventSlim raised = new ManualResetEventSlim();
            watcher.Created += c => { created = c; raised.Set(); };

            // The write goes through a plain FilePersistence, so only the watcher can notice it.
            new FilePersistence<Settings>(path).Save(new Settings { Name = "new" });

            Assert.True(raised.Wait(5000));
            Assert.Equal("new", created.Name);
        }

        [Fact]
        public void PublisherWritesARemovedFileBack()
        {
            string path = Files.NewPath();
            PersistAndSync<Settings> publisher = Files.Watched(path);
            // This is set before the save and the delete, so the instance already acts as
            // publisher when the file disappears.
            publisher.Publisher = true;
            publisher.Object.Name = "kept";
            publisher.Save();

            File.Delete(path);

            FilePersistence<Settings> persistence = new FilePersistence<Settings>(path);
            // A separate persistence is polled for up to 5000 ms until a load succeeds and returns
            // the republished Name "kept".
            Assert.True(SpinWait.SpinUntil(() => persistence.Load(out Settings s) == Result.Succeded && s.Name == "kept", 5000));
        }
    }
}
