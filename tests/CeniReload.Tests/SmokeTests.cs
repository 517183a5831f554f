using System.Linq;
using RoR2;
using Xunit;

namespace CeniReload.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            world.ClearStage();
            Assert.Single(world.VaultFiles());
            Assert.Contains(Chat.readOnlyLog, l => l.Contains("Checkpoint saved to Slot 1"));
        }

        [Fact]
        public void SmokeAgain()
        {
            using HostWorld world = new HostWorld();
            world.LoadPlugin();
            world.StartSoloRun();
            world.ClearStage();
            world.ClearStage();
            Assert.Equal(2, world.VaultFiles().Length);
            Assert.Equal(2, Chat.readOnlyLog.Count(l => l.Contains("Checkpoint saved")));
        }
    }
}
