/*
 * Tests three local behaviours: saving and reloading settings and transfer history through
 * LocalStore, repairs LoadSettings makes to a damaged settings.json, and SpringValue coming to
 * rest. The static constructor points GATHER_LINK_DATA_DIR at a new temp folder for each test run,
 * and every test that touches LocalStore shares that folder. Both storage tests read and write the
 * same settings.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GatherLinkWindows;
using Xunit;

namespace GatherLinkWindows.Tests
{
    public sealed class LocalRulesTests
    {
        /// <summary>
        /// The static field initializer runs before the static constructor body, so the folder name
        /// exists by the time it is put into the environment.
        /// </summary>
        private static readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "gatherlink-data-" + Guid.NewGuid().ToString("N"));

        // LocalStore reads the variable once, so it is set before LocalStore is first used.
        static LocalRulesTests()
        {
            Environment.SetEnvironmentVariable("GATHER_LINK_DATA_DIR", DataDirectory);
        }

        [Fact]
        public void SettingsAndHistoryAreSavedAndLoadedBack()
        {
            AppSettings settings = LocalStore.LoadSettings();
            settings.Theme = "light";
            settings.RefreshSeconds = 42;
            settings.ConflictPolicy = "overwrite";
            settings.RememberedDevices.Add(new RememberedDevice { Id = Guid.NewGuid().ToString(), Name = "手机", Address = "http://127.0.0.1:9", LastSeenUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) });
            LocalStore.SaveSettings(settings);
            LocalStore.SaveHistory(new List<TransferRecord> { new TransferRecord { Name = "a.txt", Direction = "下载", Status = "已完成", Path = "C:\\a.txt", Time = DateTime.UtcNow } });

            AppSettings loaded = LocalStore.LoadSettings();
            Assert.Equal("light", loaded.Theme);
            Assert.Equal(42, loaded.RefreshSeconds);
            Assert.Equal("overwrite", loaded.ConflictPolicy);
            // The test never sets WindowsClientId, so this checks that whatever id LoadSettings
            // produced survives a save and a reload.
            Assert.Equal(settings.WindowsClientId, loaded.WindowsClientId);
            RememberedDevice device = Assert.Single(loaded.RememberedDevices);
            Assert.Equal(settings.RememberedDevices[0].Address, device.Address);
            // DateTime equality compares ticks and ignores Kind, so the loaded value is converted
            // to UTC before comparing it with the UTC original.
            Assert.Equal(settings.RememberedDevices[0].LastSeenUtc, device.LastSeenUtc.ToUniversalTime());
            TransferRecord record = Assert.Single(LocalStore.LoadHistory());
            Assert.Equal("已完成", record.Status);
            Assert.Equal("C:\\a.txt", record.Path);
        }

        [Fact]
        public void LoadingRepairsABadClientIdAndAMissingDeviceListAndForcesMidnight()
        {
            Directory.CreateDirectory(DataDirectory);
            // The file is written directly with an id that is not a Guid and a null device list,
            // so LoadSettings has to repair both.
            File.WriteAllText(Path.Combine(DataDirectory, "settings.json"), "{\"Theme\":\"light\",\"WindowsClientId\":\"not a guid\",\"RememberedDevices\":null}");

            AppSettings loaded = LocalStore.LoadSettings();
            Assert.True(Guid.TryParse(loaded.WindowsClientId, out _));
            Assert.Empty(loaded.RememberedDevices);
            // The stored theme "light" is expected to come back replaced by "midnight".
            Assert.Equal("midnight", loaded.Theme);
            // A second load must return the same repaired id, so the id is not generated afresh on
            // every load.
            Assert.Equal(loaded.WindowsClientId, LocalStore.LoadSettings().WindowsClientId);
        }

        [Fact]
        public void ASpringSettlesExactlyOnItsTarget()
        {
            SpringValue spring = new SpringValue(0) { Target = 1 };
            int frames = 0;
            // The cap of 600 steps of 1/60 s is ten simulated seconds, so a spring that never
            // settles fails the test instead of looping forever.
            while (!spring.Settled && frames < 600) { spring.Advance(1 / 60.0); frames++; }
            Assert.True(frames < 600);
            // Exact equality, with no tolerance: a settled spring must sit exactly on its target
            // with zero velocity.
            Assert.Equal(1.0, spring.Value);
            Assert.Equal(0.0, spring.Velocity);
        }
    }
}
