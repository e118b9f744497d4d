/*
 * These tests cover ZipController over in-memory zips: listing entry names in archive order,
 * opening an entry by a name that differs only in case, rejecting bytes that are not a zip when
 * the controller is constructed, and raising FileNotFoundException for a missing entry.
 */
using System.IO;
using System.Text;
using DSAServiceCore.Controllers;
using DSAServiceCore.Models;
using Xunit;

namespace DSAServiceCore.Tests
{
    public class ZipControllerTests
    {
        [Fact]
        public void ListsEntriesAndOpensOneByNameIgnoringCase()
        {
            using var zip = new ZipController(new MemoryStream(Payloads.Zip(("meta.json", "{}"), ("Data/Items.json", "[1]"))));

            Assert.Equal(new[] { "meta.json", "Data/Items.json" }, zip.GetFileNames());
            // Both the directory and the extension differ in case from the stored name.
            using var reader = new StreamReader(zip.GetFile("data/items.JSON"));
            Assert.Equal("[1]", reader.ReadToEnd());
        }

        [Fact]
        public void StreamThatIsNoZipIsInvalid()
        {
            Assert.Throws<InvalidZipException>(() => new ZipController(new MemoryStream(Encoding.UTF8.GetBytes("no zip"))));
        }

        [Fact]
        public void MissingEntryIsNotFound()
        {
            using var zip = new ZipController(new MemoryStream(Payloads.Zip(("meta.json", "{}"))));

            Assert.Throws<FileNotFoundException>(() => zip.GetFile("client-version.json"));
        }
    }
}
