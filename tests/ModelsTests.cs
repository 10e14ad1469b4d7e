/*
 * Checks that LauncherConfig survives a JavaScriptSerializer round trip through a temporary file,
 * and that ServerStatusResponse parses status JSON with players read by key.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using HerobrineLauncher;
using Xunit;

namespace HerobrineLauncher.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void SavedConfigComesBackAndMissingFieldKeepsDefault()
        {
            // Как SaveConfig и LoadConfig в MainWindow
            string configFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            LauncherConfig saved = new LauncherConfig { Nickname = "Steve", RamGB = 8 };
            File.WriteAllText(configFile, serializer.Serialize(saved), Encoding.UTF8);

            LauncherConfig loaded = serializer.Deserialize<LauncherConfig>(File.ReadAllText(configFile, Encoding.UTF8));
            // The file is deleted before the asserts run, so a failing check leaves no temporary
            // file behind.
            File.Delete(configFile);
            Assert.Equal("Steve", loaded.Nickname);
            Assert.Equal(8, loaded.RamGB);

            // RamGB is absent from this JSON, so it keeps the value a new LauncherConfig starts
            // with, which this test expects to be 4.
            LauncherConfig partial = serializer.Deserialize<LauncherConfig>("{\"Nickname\":\"Alex\"}");
            Assert.Equal("Alex", partial.Nickname);
            Assert.Equal(4, partial.RamGB);
        }

        [Fact]
        public void StatusJsonGivesOnlineAndPlayerCounts()
        {
            // Как CheckServerStatusAsync в MainWindow
            string json = "{\"online\":true,\"version\":\"1.20.4\",\"players\":{\"online\":3,\"max\":50}}";
            ServerStatusResponse resp = new JavaScriptSerializer().Deserialize<ServerStatusResponse>(json);

            Assert.True(resp.online);
            // Convert.ToInt32 turns each players entry into int before comparing, whatever numeric
            // type the indexer returns.
            Assert.Equal(3, Convert.ToInt32(resp.players["online"]));
            Assert.Equal(50, Convert.ToInt32(resp.players["max"]));
        }
    }
}
