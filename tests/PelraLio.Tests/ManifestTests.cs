/*
 * Checks that Manifest.FromJson fills each field from the JSON key of the same name, and that text
 * which is not a manifest gives null.
 */
using Xunit;

namespace PelraLio.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void ReadsAManifestAndRefusesOtherText()
        {
            // The launcher size 3000000000 is above int range; it only fits because size is a
            // long.
            Manifest m = Manifest.FromJson("{\"dirs\":[\"data\"],\"files\":[{\"path\":\"data/a.pak\",\"url\":\"files/data/a.pak\",\"size\":5,\"sha256\":\"ab\",\"once\":true}],"
                + "\"launcher\":{\"version\":7,\"url\":\"launcher/3K-Yaksa.exe\",\"size\":3000000000,\"sha256\":\"cd\"}}");
            Assert.Equal("data", m.dirs[0]);
            FileEntry f = m.files[0];
            Assert.Equal(new object[] { "data/a.pak", "files/data/a.pak", 5L, "ab", true }, new object[] { f.path, f.url, f.size, f.sha256, f.once });
            Assert.Equal(new object[] { 7, "launcher/3K-Yaksa.exe", 3000000000L, "cd" },
                new object[] { m.launcher.version, m.launcher.url, m.launcher.size, m.launcher.sha256 });
            // HTML makes the serializer throw, and a JSON array cannot become a Manifest; FromJson
            // catches both cases and returns null.
            Assert.Null(Manifest.FromJson("<html>404</html>"));
            Assert.Null(Manifest.FromJson("[1,2]"));
        }
    }
}
