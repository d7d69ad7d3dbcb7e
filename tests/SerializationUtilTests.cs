/*
 * Tests the XML format of SerializationUtil. Serialized output has a Root element that carries the
 * type's short name and full name as attributes. Deserializing fills a given object passed by ref,
 * shown for a class and for List<int>. A null input serializes to an empty string, and unclosed
 * XML throws.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace PelveRix.Tests
{
    public class SerializationUtilTests
    {
        [Fact]
        public void RootFormatRoundTrips()
        {
            string xml = SerializationUtil.SerializeObject(new Settings { Name = "n", Counter = 5 });

            XElement root = XElement.Parse(xml);
            Assert.Equal("Root", root.Name.LocalName);
            Assert.Equal("Settings", (string)root.Attribute("name"));
            Assert.Equal(typeof(Settings).FullName, (string)root.Attribute("type"));

            // The target is typed object and is given as an existing instance of the expected
            // type.
            object read = new Settings();
            SerializationUtil.DeserializeObject(ref read, xml);
            Assert.Equal("n", ((Settings)read).Name);
            Assert.Equal(5, ((Settings)read).Counter);

            object list = new List<int>();
            SerializationUtil.DeserializeObject(ref list, SerializationUtil.SerializeObject(new List<int> { 1, 2 }));
            Assert.Equal(new[] { 1, 2 }, (List<int>)list);
        }

        [Fact]
        public void NullIsEmptyAndBrokenXmlThrows()
        {
            Assert.Equal(string.Empty, SerializationUtil.SerializeObject(null));

            object read = new Settings();
            // ThrowsAny also passes for exceptions derived from XmlException.
            Assert.ThrowsAny<XmlException>(() => SerializationUtil.DeserializeObject(ref read, "<Root>"));
        }
    }
}
