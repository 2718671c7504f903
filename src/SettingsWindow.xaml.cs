/*
 * Dialog that edits a CidSettings object: the constructor fills the form, Save copies trimmed
 * values back into the same object, writes them through CidSettingsStorage and applies the Windows
 * startup shortcut, and Cancel closes without saving. A test button checks the API address and
 * token typed in the form by sending an authorized lookup request.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;

namespace Elvalio.CidClient
{
    public partial class SettingsWindow : Window
    {
        private readonly CidSettings _settings;

        public SettingsWindow(CidSettings settings)
        {
            InitializeComponent();

            // The caller's object is edited in place, so a caller passing its live settings sees
            // the new values after Save; a null argument gets a fresh default object instead.
            _settings = settings ?? new CidSettings();

            txtApiBaseUrl.Text = _settings.ApiBaseUrl;
            txtDeviceName.Text = _settings.DeviceName;
            txtDeviceToken.Text = _settings.DeviceToken;
            chkStartWithWindows.IsChecked = _settings.StartWithWindows;
            chkStartMinimized.IsChecked = _settings.StartMinimized;
        }

        private async void BtnTestConnection_Click(object sender, RoutedEventArgs e)
        {
            // Uses the form's current text rather than the saved settings; the trailing slash is
            // removed before the base address is built.
            var baseUrl = txtApiBaseUrl.Text.Trim().TrimEnd('/');
            var token = txtDeviceToken.Text.Trim();

            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show(
                    "Önce API Adresi ve CID Device Token girin.",
                    "Eksik Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                using var http = new HttpClient
                {
                    BaseAddress = new Uri(baseUrl)
                };

                http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);

                // The leading slash makes the path resolve from the host root, so any path segment
                // in the base URL is not kept. Any success code counts as connected, and any other
                // reply shows its numeric code and reason.
                var response = await http.GetAsync("/api/cid/lookup?phone=905000000000");
                if (response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        "Bağlantı başarılı görünüyor.",
                        "CID API Test",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(
                        $"Sunucuya ulaşıldı ama hata kodu döndü: {(int)response.StatusCode} {response.ReasonPhrase}",
                        "CID API Test",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Covers an invalid URL rejected by the Uri constructor as well as network
                // failures, so this async void handler lets no exception escape.
                MessageBox.Show(
                    $"Sunucuya bağlanılamadı: {ex.Message}",
                    "CID API Test",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Values are copied into the settings object before the required-field check below
            // runs.
            _settings.ApiBaseUrl = txtApiBaseUrl.Text.Trim();
            _settings.DeviceName = txtDeviceName.Text.Trim();
            _settings.DeviceToken = txtDeviceToken.Text.Trim();
            _settings.StartWithWindows = chkStartWithWindows.IsChecked == true;
            _settings.StartMinimized = chkStartMinimized.IsChecked == true;

            if (string.IsNullOrWhiteSpace(_settings.ApiBaseUrl) ||
                string.IsNullOrWhiteSpace(_settings.DeviceToken))
            {
                MessageBox.Show(
                    "API Adresi ve CID Device Token zorunludur.",
                    "Eksik Bilgi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A storage failure leaves the dialog open with an error; a startup-shortcut
                // failure only warns, and the dialog still closes as saved.
                CidSettingsStorage.Save(_settings);

                // Windows ile başlat ayarını uygula
                try
                {
                    StartupHelper.ApplyStartupSetting(_settings.StartWithWindows);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Windows ile başlat ayarı uygulanamadı:\n" + ex.Message,
                        "Uyarı",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                // Setting DialogResult closes a window shown with ShowDialog and hands true back
                // to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Ayarlar kaydedilemedi: " + ex.Message,
                    "Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with false without writing anything to disk.
            DialogResult = false;
        }
    }
}
