/*
 * Tests StreamPersistence on memory and file streams. A saved object loads back from the same
 * stream, and also when its bytes sit between unrelated text. An empty stream loads Succeded with
 * a null object, while a null stream returns Create. With one file stream, each save can be loaded
 * back at once.
 */
using System.IO;
using System.Linq;
using System.Text;
using PelveRix.IO;
using Xunit;
using Result = PelveRix.IO.PersistAndSync<PelveRix.Tests.Settings>.PersistResult;

namespace PelveRix.Tests
{
    public class StreamPersistenceTests
    {
        [Fact]
        public void SavedStreamLoadsBackAlsoAmidOtherBytes()
        {
            MemoryStream stream = new MemoryStream();
            PersistAndSync<Settings> saved = new PersistAndSync<Settings>(new StreamPersistence<Settings>(stream));
            saved.Object.Name = "streamed";
            saved.Object.Counter = 4;
            saved.Save();

            // A new persistence over the already written stream is expected to read back what was
            // just saved.
            Settings loaded = new PersistAndSync<Settings>(new StreamPersistence<Settings>(stream));
            Assert.Equal("streamed", loaded.Name);
            Assert.Equal(4, loaded.Counter);

            // The saved bytes are wrapped with "head" before and "tail" after, and the load must
            // still find the document between them.
            byte[] padded = Encoding.UTF8.GetBytes("head").Concat(stream.ToArray()).Concat(Encoding.UTF8.GetBytes("tail")).ToArray();
            Assert.Equal(Result.Succeded, new StreamPersistence<Settings>(new MemoryStream(padded)).Load(out loaded));
            Assert.Equal("streamed", loaded.Name);
        }

        [Fact]
        public void EmptyStreamLoadsNothingAndNoStreamAsksForCreate()
        {
            Assert.Equal(Result.Succeded, new StreamPersistence<Settings>(new MemoryStream()).Load(out Settings loaded));
            // An empty stream gives no object at all, not a default one.
            Assert.Null(loaded);
            Assert.Equal(Result.Create, new StreamPersistence<Settings>(null).Load(out loaded));
        }

        [Fact]
        public void FileStreamLoadsAfterEachSave()
        {
            using (FileStream stream = new FileStream(Files.NewPath(), FileMode.Create, FileAccess.ReadWrite))
            {
                StreamPersistence<Settings> persistence = new StreamPersistence<Settings>(stream);

                // Two rounds show that loading after the second save returns Counter 2, not the 1
                // written first.
                for (int counter = 1; counter <= 2; counter++)
                {
                    Assert.Equal(Result.Succeded, persistence.Save(new Settings { Counter = counter }));
                    Assert.Equal(Result.Succeded, persistence.Load(out Settings loaded));
                    Assert.Equal(counter, loaded.Counter);
                }
            }
        }
    }
}
