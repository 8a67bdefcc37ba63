/*
 * Runs the plug-in end to end against the stubs. xUnit makes a new instance for each test, so
 * every test gets a fresh temporary folder as its working directory, captured console output, and,
 * if the test supplies one, its own seeded .cfg. Tests spawn chests the way the game does, then
 * check the container and inventory sizes, the width and height ints stored in the world record,
 * the patches Harmony reports, and the log. Dispose stops the plug-in before the next test starts.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using PrimeChestSizes;
using UnityEngine;
using Xunit;

// Harmony's patches and the plug-in's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrimeChestSizes.Tests
{
    /// <summary>
    /// Each test runs in its own game folder, so it starts from its own .cfg, with the console captured.
    /// </summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Relative, like the path the plug-in base class builds from its GUID, so it resolves
        /// inside this test's temporary folder.
        /// </summary>
        private const string ConfigPath = "BepInEx/config/prime.valheim.chestsizes.cfg";
        /// <summary>
        /// Keys of the stored ints in a chest's world record. World seeds them, and the owner test
        /// reads them back after Save.
        /// </summary>
        private const string Width = "prime.valheim.chestsizes.width";
        private const string Height = "prime.valheim.chestsizes.height";
        private readonly string home = Directory.GetCurrentDirectory();
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter log = new StringWriter();
        private Plugin plugin;

        public PluginTests()
        {
            // This must come before any Start, because the plug-in's ConfigFile reads and writes a
            // path relative to the working directory.
            Directory.SetCurrentDirectory(folder);
            Console.SetOut(log);
        }

        public void Dispose()
        {
            // The plug-in is destroyed while the folder still exists. The console and working
            // directory are restored before the folder is deleted.
            Stop();
            Console.SetOut(console);
            Directory.SetCurrentDirectory(home);
            Directory.Delete(folder, true);
        }

        private void Start(string config = null)
        {
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        private void Stop()
        {
            // The null guard lets a test call Stop itself and lets Dispose call it again
            // afterwards.
            if (plugin != null)
                UnityEngine.Object.Destroy(plugin);
            plugin = null;
        }

        private static ZDO World(int width, int height, params (int X, int Y)[] items)
        {
            var zdo = new ZDO();
            // A width of 0 leaves the record with no stored size, so the chest takes its size from
            // the config alone.
            if (width > 0)
            {
                zdo.Set(Width, width);
                zdo.Set(Height, height);
            }
            zdo.m_items = items.Select(item => new Vector2i(item.X, item.Y)).ToList();
            return zdo;
        }

        /// <summary>Spawns a chest as the game does: the view holds the world record before the chest wakes.</summary>
        private static Container Spawn(string name, ZDO zdo, bool owner = true)
        {
            var chest = new GameObject(name);
            var view = chest.AddComponent<ZNetView>();
            // This is set before the Container is added, because its Awake runs Load, which reads
            // the record through this view. Set afterwards, Load would get a null record.
            view.m_zdo = zdo;
            view.m_owner = owner;
            return chest.AddComponent<Container>();
        }

        /// <summary>The container's size, then its inventory's.</summary>
        private static (int, int, int, int) Size(Container container)
        {
            return (container.m_width, container.m_height, container.m_inventory.m_width, container.m_inventory.m_height);
        }

        [Fact]
        public void StartWritesTheDefaultsPatchesTheContainerAndLogs()
        {
            Start();

            // The defaults file has six section headers, and some chest's rows default to 10.
            Assert.Equal(6, File.ReadAllLines(ConfigPath).Count(line => line.StartsWith("[")));
            Assert.Contains("Rows = 10", File.ReadAllText(ConfigPath));
            Assert.All(new[] { "Awake", "Load", "Save" }, name => Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), name)).Owners));
            Assert.Contains("Prime Chest Sizes 1.0.0 loaded", log.ToString());
        }

        [Fact]
        public void ConfiguredChestsTakeTheirSizeAndOthersAreUntouched()
        {
            Start();

            // The wooden chest takes the default 8x4, while the stone chest keeps the stub's
            // vanilla 5x2.
            Assert.Equal((8, 4, 8, 4), Size(Spawn("piece_chest_wood(Clone)", World(0, 0))));
            Assert.Equal((5, 2, 5, 2), Size(Spawn("piece_chest_stone(Clone)", World(0, 0))));
        }

        [Fact]
        public void EditedSettingsAreClampedAndDisabledChestsAskForVanilla()
        {
            // Columns 50 and Rows 0 come out as 8x2. A disabled chest keeps vanilla 5x2. "lots"
            // does not parse, so the barrel falls back to its default, 8x4.
            Start("[Wooden Chest]\nColumns = 50\nRows = 0\n[Black Metal Chest]\nEnabled = false\n[Barrel]\nRows = lots\n");

            Assert.Equal((8, 2, 8, 2), Size(Spawn("piece_chest_wood(Clone)", World(0, 0))));
            Assert.Equal((5, 2, 5, 2), Size(Spawn("piece_chest_blackmetal(Clone)", World(0, 0))));
            Assert.Equal((8, 4, 8, 4), Size(Spawn("piece_chest_barrel(Clone)", World(0, 0))));
        }

        [Fact]
        public void ARaisedSizeComesDownToTheRequestButNotBelowAnOccupiedSlot()
        {
            Start("[Wooden Chest]\nRows = 2\n");

            // The record stores 8x8 and the config asks for 2 rows. An item at row 3 needs 4 rows,
            // giving 8x4. With only (0,0) occupied, the size drops to 8x2.
            Assert.Equal((8, 4, 8, 4), Size(Spawn("piece_chest_wood(Clone)", World(8, 8, (0, 0), (2, 3)))));
            Assert.Equal((8, 2, 8, 2), Size(Spawn("piece_chest_wood(Clone)", World(8, 8, (0, 0)))));
        }

        [Fact]
        public void TheOwnersStoredSizeKeepsItemsPastALoweredConfig()
        {
            Start();
            var zdo = World(0, 0, (7, 3));
            // The owner's Save stores the 8x4 it had into the record.
            Spawn("piece_chest_wood(Clone)", zdo).Save();
            var peers = World(8, 8);
            // The non-owner's Save leaves the record's stored 8 rows untouched.
            Spawn("piece_chest_wood(Clone)", peers, owner: false).Save();
            Stop();
            Start("[Wooden Chest]\nColumns = 6\nRows = 2\n");

            Assert.Equal((8, 4), (zdo.GetInt(Width, 0), zdo.GetInt(Height, 0)));
            Assert.Equal(8, peers.GetInt(Height, 0));
            // Under the new 6x2 config, (7,3) would lie outside the grid, and Load drops
            // out-of-grid items. The item survives only because the stored 8x4 wins.
            var chest = Spawn("piece_chest_wood(Clone)", zdo);
            Assert.Equal((8, 4, 8, 4), Size(chest));
            Assert.Equal(new Vector2i(7, 3), Assert.Single(chest.m_inventory.GetAllItems()).m_gridPos);
        }

        [Fact]
        public void DestroyRemovesEveryPatch()
        {
            Start();
            Stop();

            Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
            // With the patches gone, the wooden chest is back at the stub's 5x2.
            Assert.Equal((5, 2, 5, 2), Size(Spawn("piece_chest_wood(Clone)", World(0, 0))));
        }
    }
}
