/*
 * Round-trips settings through the storage's file on disk, and checks that unreadable content
 * falls back to defaults instead of throwing.
 */
using System;
using System.IO;
using Xunit;

namespace Elvalio.CidClient.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The per-user location both tests touch, so running them replaces any settings file
        /// already there.
        /// </summary>
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Elvalio", "CidClient", "cid-settings.json");

        [Fact]
        public void Save_ThenLoad_GivesBackTheSettings()
        {
            CidSettingsStorage.Save(new CidSettings
            {
                ApiBaseUrl = "http://127.0.0.1:5080",
                DeviceName = "Kasa 1",
                StartWithWindows = true,
                StartMinimized = true
            });

            var loaded = CidSettingsStorage.Load();

            // DeviceToken is never set above, so it must load as its empty default.
            Assert.Equal(("http://127.0.0.1:5080", "Kasa 1", "", true, true),
                (loaded.ApiBaseUrl, loaded.DeviceName, loaded.DeviceToken, loaded.StartWithWindows, loaded.StartMinimized));
        }

        [Fact]
        public void Load_MalformedFile_GivesDefaults()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Truncated JSON that cannot parse, and loading it must not throw.
            File.WriteAllText(FilePath, "{ \"ApiBaseUrl\": ");

            var loaded = CidSettingsStorage.Load();

            Assert.Equal(("", false), (loaded.ApiBaseUrl, loaded.StartMinimized));
        }
    }
}
