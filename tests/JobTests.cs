using System.IO;
using Xunit;

namespace DragonBorn.Tests
{
    // One test for each job of the plug-in, run through the example as a player runs it.
    public class JobTests
    {
        [Fact]
        public void Job01_PluginLoadsBindsConfigAndAppliesAllPatches()
        {
            using var g = new Game();
            Assert.Contains("[Info   :DragonBorn] DragonBorn 1.0.2 loaded - 14 patches applied.", g.Output);
            string cfg = File.ReadAllText(Game.ConfigFile);
            foreach (string entry in new[] { "Transform key = G", "Dragon menu key = H", "Damage multiplier = 1", "Camera shake = true", "[5 - Model - Fader]" })
            {
                Assert.Contains(entry, cfg);
            }
        }
    }
}
