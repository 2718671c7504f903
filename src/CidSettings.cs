/*
 * Persists the client's settings as indented UTF-8 JSON under the user's local application data
 * folder, with the device token encrypted through TokenProtector. CidSettings is the in-memory
 * shape the app works with; SettingsFile is the on-disk shape, which holds ProtectedToken in place
 * of the plain token. Load and Save copy the API URL, device name, token and the two startup flags
 * between the two shapes.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CidProtection;

namespace Elvalio.CidClient
{
    public class CidSettings
    {
        public string ApiBaseUrl { get; set; } = "";
        public string? DeviceName { get; set; }
        public string DeviceToken { get; set; } = "";

        public bool StartWithWindows { get; set; }
        public bool StartMinimized { get; set; }

        public int QuickProductTubeId { get; set; }   // Masura
        public int QuickProductPicnicId { get; set; } // Piknik
        public int QuickProductWaterId { get; set; }  // Dışarıdan su
    }

    public static class CidSettingsStorage
    {
        private class SettingsFile
        {
            [JsonPropertyName("ApiBaseUrl")]
            public string? ApiBaseUrl { get; set; }

            [JsonPropertyName("DeviceName")]
            public string? DeviceName { get; set; }

            // ProtectedToken (DPAPI şifreli, Base64 string)
            [JsonPropertyName("ProtectedToken")]
            public string? ProtectedToken { get; set; }

            [JsonPropertyName("StartWithWindows")]
            public bool StartWithWindows { get; set; }

            [JsonPropertyName("StartMinimized")]
            public bool StartMinimized { get; set; }
        }

        /// <summary>
        /// The folder and file path are resolved per Windows user, so each account reads and writes
        /// its own settings file.
        /// </summary>
        private static readonly string FolderPath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Elvalio",
                "CidClient");

        private static readonly string FilePath =
            Path.Combine(FolderPath, "cid-settings.json");

        /// <summary>
        /// Never throws: a missing file, unreadable JSON or any other error yields a fresh
        /// CidSettings with defaults. A token that fails to decrypt comes back as an empty string
        /// while the other values are kept.
        /// </summary>
        public static CidSettings Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new CidSettings();

                var json = File.ReadAllText(FilePath, Encoding.UTF8);

                // A file whose content is the JSON literal null deserializes to null, so it falls
                // back to an empty SettingsFile.
                var data = JsonSerializer.Deserialize<SettingsFile>(json) ?? new SettingsFile();

                // Şifreli token'i çöz
                string plainToken = TokenProtector.Unprotect(data.ProtectedToken ?? string.Empty);

                return new CidSettings
                {
                    ApiBaseUrl = data.ApiBaseUrl ?? "",
                    DeviceName = data.DeviceName ?? "",
                    DeviceToken = plainToken,
                    StartWithWindows = data.StartWithWindows,
                    StartMinimized = data.StartMinimized
                };
            }
            catch
            {
                // Ayar dosyası bozulmuşsa veya FormatException gibi bir hata çıkarsa
                // uygulama patlamasın, varsayılan ayarlar dönsün.
                return new CidSettings();
            }
        }

        /// <summary>
        /// Unlike Load, errors from creating the folder, encrypting or writing reach the caller;
        /// the whole file is overwritten on each call.
        /// </summary>
        public static void Save(CidSettings settings)
        {
            // Does nothing when the folder already exists.
            Directory.CreateDirectory(FolderPath);

            // Token'i şifrele (DPAPI)
            var protectedToken = string.IsNullOrEmpty(settings.DeviceToken)
                ? ""
                : TokenProtector.Protect(settings.DeviceToken);

            var data = new SettingsFile
            {
                ApiBaseUrl = settings.ApiBaseUrl,
                DeviceName = settings.DeviceName,
                ProtectedToken = protectedToken,
                StartWithWindows = settings.StartWithWindows,
                StartMinimized = settings.StartMinimized
            };

            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(FilePath, json, Encoding.UTF8);
        }
    }
}
