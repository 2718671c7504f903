/*
 * Runs the caller-ID window. A primary instance listens for caller-ID and signal events through
 * CidShowClient, and each incoming number that passes the digit check opens a separate non-primary
 * MainWindow, which asks CidBackendClient for a lookup. The backend's LookupCompleted event
 * reaches OnLookupCompleted. That handler parses the JSON and either fills the customer card, call
 * analysis and quick-order panel from the first match, or shows the match tab for an unknown
 * number. Per-call state is set by the lookup handlers and read by the quick-order, phone-link and
 * new-customer buttons, so those buttons depend on a prior lookup. Closing hides the primary
 * window unless CloseForReal was called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace Elvalio.CidClient
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Loaded in the constructor and reloaded after a successful settings dialog. InitCid
        /// builds the backend from it, and BtnNewCustomer reads its ApiBaseUrl.
        /// </summary>
        private CidSettings _settings;
        /// <summary>
        /// Null when the backend constructor in InitCid throws. Callers check for null first and
        /// log instead of using it.
        /// </summary>
        private CidBackendClient _backend;

        // Customer kartındaki data
        private CidLookupMatch _currentMatch;
        /// <summary>
        /// Raw and normalized number of the card being shown. StartLookupForPhoneAsync sets them,
        /// and the lookup reply then overwrites them. The link, quick-order and new-customer
        /// actions read them with the normalized number first.
        /// </summary>
        private string _currentPhoneRaw;
        private string _currentPhoneNorm;

        // Varsayılan ürün ID'leri (cid match.preferredProducts'tan)
        private int? _tubeProductId;
        /// <summary>
        /// Each id is set only when its preferred product has a ProductId above 0, and
        /// ResetQuickOrderPanel clears it. A null id keeps its checkbox disabled and makes
        /// BtnQuickOrder skip that product.
        /// </summary>
        private int? _picnicProductId;
        private int? _waterProductId;

        // Personel grupları (Tüp / Piknik)
        private List<CidDealerPersonelDto> _personelGroups;

        // CID log ilişkilendirme
        private int? _currentCidLogId;

        // Adres konumu butonu için son açılabilir link
        private string _currentAddressMapUrl;

        /// <summary>
        /// True only for a window built through the parameterless constructor. Only that window
        /// starts the caller-ID listener, reacts to its events and hides instead of closing.
        /// </summary>
        private readonly bool _isPrimary;
        /// <summary>
        /// Set by CloseForReal, so that OnClosing lets even the primary window close and release
        /// its listener and backend.
        /// </summary>
        private bool _reallyClose = false;

        // CIDSHOW client (cid.dll üzerinden CID event'leri)
        private CidShowClient _cidShowClient;

        // Harita WebView2 hazırlığı
        private bool _mapWebViewCreationPropertiesConfigured;
        /// <summary>
        /// Shared WebView2 initialization task, so overlapping map requests await a single
        /// EnsureCoreWebView2Async call. It is reset to null after a failure so the next request
        /// retries.
        /// </summary>
        private Task _mapWebViewEnsureTask;

        // Son loglanan sinyal değerleri
        private int _lastS1;
        /// <summary>
        /// These fields and _lastS1 hold the last logged signal values. OnCidSignal compares
        /// against them so that only changes are logged.
        /// </summary>
        private int _lastS2;
        private int _lastS3;
        private int _lastS4;

        /// <summary>
        /// The parameterless constructor creates the primary window.
        /// </summary>
        public MainWindow() : this(true)
        {
        }

        /// <summary>
        /// Time of the last signal log line. It starts at MinValue, so the first change is logged
        /// at once.
        /// </summary>
        private DateTime _lastSignalLogTime = DateTime.MinValue;

        /// <summary>
        /// Order matters here. InitializeComponent creates the named controls that
        /// ConfigureMapWebView and the reset methods touch, and the settings must be loaded before
        /// InitCid builds the backend from them.
        /// </summary>
        public MainWindow(bool isPrimary)
        {
            InitializeComponent();
            ConfigureMapWebView();

            _isPrimary = isPrimary;

            _settings = CidSettingsStorage.Load();
            // Passes the StartWithWindows setting to StartupHelper. This runs for call windows as
            // well as for the primary one.
            StartupHelper.SyncStartupShortcut(_settings.StartWithWindows);
            ResetSearchPanel();
            ResetAnalysisPanel();
            // The window opens on the customer tab with the card and analysis panels already
            // showing dashes.
            SwitchTab(MainTab.Customer);
            InitCid();


            // CIDSHOW client sadece primary için çalışsın
            if (_isPrimary)
            {
                try
                {
                    // Handlers are attached before Start, so events raised once listening begins
                    // reach this window.
                    _cidShowClient = new CidShowClient(this.Dispatcher);
                    _cidShowClient.CallerIdReceived += OnCidCallerId;
                    _cidShowClient.SignalReceived += OnCidSignal;
                    _cidShowClient.ListenerHealthChanged += OnCidListenerHealthChanged;
                    _cidShowClient.Start();
                    Log("[CIDSHOW] Listener başlatılıyor; gerçek callback bekleniyor...");
                }
                catch (Exception ex)
                {
                    Log("[CIDSHOW] Başlatılırken hata: " + ex.Message);
                    MessageBox.Show(
                        "CIDSHOW (cid.dll) başlatılırken bir hata oluştu.\n\n" + ex,
                        "CIDSHOW Hatası",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // A failed start leaves the window running without caller-ID events, and
                    // OnClosing then skips the listener cleanup.
                    _cidShowClient = null;
                }
            }
        }


        /// <summary>
        /// Replaces any existing backend. The old one is disposed first, then a new one is built
        /// from _settings and its lookup and log events are wired to this window. If the
        /// constructor throws, _backend stays null and only a status line and a log line report it.
        /// </summary>
        private void InitCid()
        {
            if (_backend != null)
            {
                _backend.Dispose();
                _backend = null;
            }

            try
            {
                _backend = new CidBackendClient(_settings);
                _backend.LookupCompleted += OnLookupCompleted;
                _backend.BackendLog += LogFromBackend;
            }
            catch (Exception ex)
            {
                SetStatus("CID backend başlatılırken hata.");
                Log("Backend hata: " + ex.Message);
            }
        }

        /// <summary>
        /// Delegates to InitCid, so applying new settings means discarding the old backend and
        /// building a new one.
        /// </summary>
        private void InitHttp()
        {
            InitCid();
        }

        /// <summary>
        /// Shows exactly one of the four tab panels and disables that tab's button while enabling
        /// the others. For example, MainTab.Match makes tabMatch visible, collapses the other three
        /// and leaves only btnTabMatch disabled. Each control is null-checked.
        /// </summary>
        private void SwitchTab(MainTab tab)
        {
            if (tabCustomer != null)
                tabCustomer.Visibility = tab == MainTab.Customer ? Visibility.Visible : Visibility.Collapsed;

            if (tabShopping != null)
                tabShopping.Visibility = tab == MainTab.Shopping ? Visibility.Visible : Visibility.Collapsed;

            if (tabCallAnalysis != null)
                tabCallAnalysis.Visibility = tab == MainTab.CallAnalysis ? Visibility.Visible : Visibility.Collapsed;

            if (tabMatch != null)
                tabMatch.Visibility = tab == MainTab.Match ? Visibility.Visible : Visibility.Collapsed;

            if (btnTabCustomer != null) btnTabCustomer.IsEnabled = tab != MainTab.Customer;
            if (btnTabShopping != null) btnTabShopping.IsEnabled = tab != MainTab.Shopping;
            if (btnTabAnalysis != null) btnTabAnalysis.IsEnabled = tab != MainTab.CallAnalysis;
            if (btnTabMatch != null) btnTabMatch.IsEnabled = tab != MainTab.Match;
        }

        private void BtnTabCustomer_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(MainTab.Customer);
        }

        private void BtnTabShopping_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(MainTab.Shopping);
        }

        private void BtnTabAnalysis_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(MainTab.CallAnalysis);
        }

        /// <summary>
        /// Veritabanı sekmesi butonu → Müşteri Eşleştirme sekmesine geçiş.
        /// </summary>
        private void BtnTabMatch_Click(object sender, RoutedEventArgs e)
        {
            SwitchTab(MainTab.Match);
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits a freshly loaded copy, so a cancelled or failed save leaves _settings
            // as it was.
            var dlg = new SettingsWindow(CidSettingsStorage.Load()) { Owner = this };
            // ShowDialog returns null or false when the dialog is not confirmed, and both cases
            // are treated as no change.
            var ok = dlg.ShowDialog();
            if (!ok.GetValueOrDefault())
                return;

            // Reloaded from storage only after the dialog reports success, and then the backend is
            // rebuilt from the new values.
            _settings = CidSettingsStorage.Load();
            InitHttp();
        }

        /// <summary>
        /// cid.dll'den gelen gerçek telefon numarasını gösteren event handler.
        /// </summary>
        private void OnCidCallerId(CidCallerIdEventArgs e)
        {
            // Only the primary window reacts. Call windows never create a listener, so this guard
            // only covers a stray invocation.
            if (!_isPrimary) return;

            try
            {
                // Trimming first means a number made only of spaces counts as blank.
                string raw = e.PhoneNumber?.Trim();

                Log($"[CIDSHOW] RAW: Serial='{e.DeviceSerial}', Line='{e.Line}', Phone='{raw}', DateTime='{e.DateTime}', Other='{e.Other}'");

                if (string.IsNullOrWhiteSpace(raw))
                {
                    Log("[CIDSHOW] Boş numara geldi, yok sayıldı.");
                    return;
                }

                // Keeps only the digits; for example, ' 12-34 5 ' becomes '12345', which has five
                // digits and is rejected below. The digits, not the raw text, are what the lookup
                // receives.
                var digits = new string(raw.Where(char.IsDigit).ToArray());

                Log($"[CIDSHOW] DIGITS='{digits}'");

                if (digits.Length < 6)
                {
                    Log($"[CIDSHOW] Geçersiz numara '{raw}' -> '{digits}', backend'e gönderilmiyor, pencere açılmayacak.");
                    return;
                }

                // Fire-and-forget: this handler returns at once while the call window opens.
                // HandleIncomingCidCallAsync logs its own exceptions.
                _ = HandleIncomingCidCallAsync(digits);
            }
            catch (Exception ex)
            {
                Log("[CIDSHOW] OnCidCallerId EX: " + ex);
            }
        }

        /// <summary>
        /// Opens a new non-primary MainWindow for the call, so each call gets its own card and
        /// backend, and starts the lookup there. The primary window's card is not touched, and
        /// errors go to the primary window's log.
        /// </summary>
        private async Task HandleIncomingCidCallAsync(string digits)
        {
            try
            {
                Log($"[CIDSHOW] Geçerli numara: {digits} → yeni pencere açılıyor.");

                var win = new MainWindow(false);
                win.Show();
                win.Activate();
                // Setting Topmost to true and then to false brings the new window above other
                // windows without keeping it pinned there.
                win.Topmost = true;
                win.Topmost = false;
                win.Focus();

                // The digits are passed as the raw number with no normalized value. The new
                // window's own OnLookupCompleted fills its card later.
                await win.StartLookupForPhoneAsync(digits, null, "CIDSHOW – otomatik çağrı");
            }
            catch (Exception ex)
            {
                Log("[CIDSHOW] HandleIncomingCidCallAsync EX: " + ex);
            }
        }

        /// <summary>
        /// Only writes the listener state to the log; the status bar is updated by OnCidSignal.
        /// </summary>
        private void OnCidListenerHealthChanged(CidListenerHealthSnapshot snapshot)
        {
            // Shows '-' only when both model and serial are blank; otherwise it prints 'model /
            // serial' even when one of them is empty.
            var deviceInfo = string.IsNullOrWhiteSpace(snapshot.DeviceModel) && string.IsNullOrWhiteSpace(snapshot.DeviceSerial)
                ? "-"
                : $"{snapshot.DeviceModel} / {snapshot.DeviceSerial}";

            Log($"[CIDSHOW] Listener={snapshot.Status} Device={deviceInfo}" +
                (string.IsNullOrWhiteSpace(snapshot.Error) ? string.Empty : $" Error={snapshot.Error}"));
        }

        /// <summary>
        /// Updates the status line on every signal. The four signal values are logged only when one
        /// differs from the last logged set, and at most once per 200 ms.
        /// </summary>
        private void OnCidSignal(CidSignalEventArgs e)
        {
            if (!_isPrimary)
                return;

            // Invoked synchronously on the UI thread, because the handler touches controls and the
            // _lastS fields.
            Dispatcher.Invoke(() =>
            {
                string status;
                if (string.IsNullOrWhiteSpace(e.DeviceModel) && string.IsNullOrWhiteSpace(e.DeviceSerial))
                    status = "CIDSHOW: cihaz yok / bağlantı bekleniyor...";
                else
                    status = $"{e.DeviceModel} - {e.DeviceSerial}";

                SetStatus(status);

                var now = DateTime.Now;
                // The stored values change only when a line is logged, so a change suppressed by
                // the 200 ms window still counts as a change later. For example, 1/0/0/0 is logged
                // at 0 ms, 2/0/0/0 at 100 ms is skipped, and a repeat of 2/0/0/0 at 250 ms is
                // logged.
                if (e.Signal1 != _lastS1 || e.Signal2 != _lastS2 || e.Signal3 != _lastS3 || e.Signal4 != _lastS4)
                {
                    if ((now - _lastSignalLogTime).TotalMilliseconds >= 200)
                    {
                        _lastSignalLogTime = now;
                        _lastS1 = e.Signal1;
                        _lastS2 = e.Signal2;
                        _lastS3 = e.Signal3;
                        _lastS4 = e.Signal4;

                        Log($"[CIDSHOW] Sinyal: {e.Signal1}/{e.Signal2}/{e.Signal3}/{e.Signal4}");
                    }
                }
            });
        }


        /// <summary>
        /// Backend'den arama sonucu (JSON string) geldiğinde çalışır.
        /// </summary>
        private void OnLookupCompleted(bool success, string json)
        {
            // The whole handler runs on the UI thread through Dispatcher.Invoke, because the
            // backend event may be raised on another thread.
            Dispatcher.Invoke(() =>
            {
                // A failed or empty reply clears the card, the analysis panel and the order grid.
                // ResetSearchPanel also drops the stored match, phone numbers and cid_log_id.
                if (!success || string.IsNullOrWhiteSpace(json))
                {
                    Log("[Lookup] Sunucudan geçerli yanıt alınamadı.");
                    ResetSearchPanel();
                    ResetAnalysisPanel();
                    if (OrdersGrid != null) OrdersGrid.ItemsSource = null;
                    return;
                }

                // Backend'den bilgi geldi → Veritabanı sekmesini gizle
                if (tabMatch != null) tabMatch.Visibility = Visibility.Collapsed;
                // Any successful, non-empty reply first hides the match tab and its button;
                // ShowUnknownNumberUi shows them again when there are no matches.
                if (btnTabMatch != null) btnTabMatch.Visibility = Visibility.Collapsed;

                try
                {
                    // Json.NET maps the keys through the JsonProperty names. Malformed JSON throws
                    // and lands in the catch below, which resets both panels.
                    var resp = JsonConvert.DeserializeObject<CidLookupResponse>(json);
                    if (resp == null)
                    {
                        Log("[Lookup] JSON çözümlenemedi (null).");
                        ResetSearchPanel();
                        ResetAnalysisPanel();
                        return;
                    }

                    // No matches means an unknown number, so the match tab is shown instead of a
                    // customer card.
                    if (resp.Matches == null || resp.Matches.Count == 0)
                    {
                        Log("[Lookup] Eşleşme yok. phone_norm=" + resp.PhoneNorm);
                        ShowUnknownNumberUi(resp);
                        return;
                    }

                    // Only the first match is shown; further entries in the list are not used
                    // here.
                    var match = resp.Matches[0];

                    ShowMatchInUi(match, resp.PhoneRaw, resp.PhoneNorm);
                    ShowAnalysisInUi(resp);

                    // The customer id drives the order history. Without a customer the grid is
                    // cleared, so a previous caller's orders do not remain on screen.
                    int? customerId = null;
                    if (match.Customer != null)
                        customerId = match.Customer.Id;

                    // 1) Alışveriş geçmişi (varsa)
                    if (customerId != null)
                    {
                        // Not awaited, so the orders load in the background and set the grid
                        // themselves.
                        _ = LoadOrdersForCustomerAsync(customerId.Value);
                    }
                    else
                    {
                        if (OrdersGrid != null)
                            OrdersGrid.ItemsSource = null;
                    }

                    // 2) Backend'den call_log ilişkilendirildi mi?
                    _currentCidLogId = _backend?.LastCidLogId;
                    // The cid_log_id taken from the backend just above stays with this card, and
                    // BtnQuickOrder sends it with a quick order.
                    Log("[Lookup] Bu CID kartına bağlı cid_log_id = " + (_currentCidLogId?.ToString() ?? "-"));

                    Log("[Lookup] " + match.Customer?.FullName + " için CID kartı güncellendi.");
                }
                catch (Exception ex)
                {
                    Log("[Lookup] JSON parse hatası: " + ex.Message);
                    ResetSearchPanel();
                    ResetAnalysisPanel();
                }
            });
        }

        /// <summary>
        /// Veritabanı sekmesinden seçilen numarayı backend'de müşteriye bağlar (phones kaydı oluşturur).
        /// </summary>
        private async void BtnLinkPhoneFromMatch_Click(object sender, RoutedEventArgs e)
        {
            // Links the current number to the customer selected in dgMatchResults, then re-runs
            // the lookup so the card shows that customer. The normalized number is used when
            // present, otherwise the raw one.
            if (_backend == null)
            {
                Log("EŞLEŞTİRME: Backend yok.");
                return;
            }

            var selected = dgMatchResults?.SelectedItem as CidSearchCustomerResultDto;
            if (selected == null)
            {
                MessageBox.Show("Lütfen listeden bir müşteri seçin.", "Eşleştirme",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var numberToLink = _currentPhoneNorm ?? _currentPhoneRaw;
            if (string.IsNullOrWhiteSpace(numberToLink))
            {
                MessageBox.Show("Eşleştirilecek numara bulunamadı.", "Eşleştirme",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                Log($"EŞLEŞTİRME: {selected.Id} id’li müşteriyle {numberToLink} numarası eşleştiriliyor...");

                // A false result means the server refused the link. Exceptions from the call go to
                // the catch below.
                bool ok = await _backend.LinkPhoneAsync(selected.Id, numberToLink, false);

                if (!ok)
                {
                    MessageBox.Show("Numara eşleştirilemedi (sunucu hata döndü).",
                        "Eşleştirme", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Log("EŞLEŞTİRME: Numara başarıyla eşleştirildi. Kart yeniden yüklenecek.");

                // Kartı yeniden yükle ve ekranı müşteri kartına al.
                await StartLookupForPhoneAsync(_currentPhoneRaw ?? numberToLink, _currentPhoneNorm, "CID – eşleştirme sonrası");
                // Switches tabs after the new lookup has been handed to the backend. The card
                // content itself comes from OnLookupCompleted.
                SwitchTab(MainTab.Customer);
            }
            catch (Exception ex)
            {
                Log("EŞLEŞTİRME: eşleştirme hatası → " + ex.Message);
                MessageBox.Show("Numara eşleştirilirken hata oluştu:\n" + ex.Message,
                    "Eşleştirme", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Veritabanı sekmesinden müşteri araması yapar.
        /// </summary>
        private async void BtnSearchCustomerForMatch_Click(object sender, RoutedEventArgs e)
        {
            // Builds the query from the five match-tab fields, each trimmed and null when its box
            // or text is missing, and binds the results to dgMatchResults.
            if (_backend == null)
            {
                Log("EŞLEŞTİRME: Backend yok.");
                return;
            }

            var query = new CidSearchCustomerQuery
            {
                Name = txtMatchName?.Text?.Trim(),
                Phone = txtMatchPhone?.Text?.Trim(),
                Mahalle = txtMatchMahalle?.Text?.Trim(),
                Street = txtMatchStreet?.Text?.Trim(),
                Building = txtMatchBuilding?.Text?.Trim()
            };

            try
            {
                Log("EŞLEŞTİRME: Müşteri araması gönderiliyor...");
                var results = await _backend.SearchCustomerAsync(query);
                dgMatchResults.ItemsSource = results;
                Log($"EŞLEŞTİRME: {results.Count} aday bulundu.");
            }
            catch (Exception ex)
            {
                Log("EŞLEŞTİRME: arama hatası → " + ex.Message);
                MessageBox.Show("Müşteri araması yapılamadı:\n" + ex.Message,
                    "Eşleştirme", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ------------------------------------------------------------
        // UI SET / CLEAR
        // ------------------------------------------------------------

        private void ResetSearchPanel()
        {
            // Per-call state is cleared before the control check, so no stale match, phone or
            // cid_log_id can reach the quick-order or link actions even when the card controls are
            // missing.
            _currentMatch = null;
            _currentPhoneRaw = null;
            _currentPhoneNorm = null;
            _currentCidLogId = null;

            // txtCardName stands for the card controls: when it is missing, the rest of the panel
            // is left as it is.
            if (txtCardName == null) return;

            txtCardName.Text = "-";
            txtCardPhone.Text = "-";
            if (txtCardLastCallSummary != null) txtCardLastCallSummary.Text = "-";
            if (txtCardLastStatusSummary != null) txtCardLastStatusSummary.Text = "-";

            if (lstAddresses != null)
            {
                lstAddresses.Items.Clear();
                // A dash placeholder rather than an address; ShowMatchInUi clears the list before
                // adding real rows.
                lstAddresses.Items.Add("-");
            }

            if (txtCardWallet != null) txtCardWallet.Text = "-";
            if (txtCardLastOrder != null) txtCardLastOrder.Text = "-";
            if (txtDepositStatus != null)
            {
                txtDepositStatus.Text = "-";
                txtDepositStatus.Foreground = System.Windows.Media.Brushes.Black;
            }

            // Also clears the map link and disables the open-map button.
            ShowAddressMapStatus("Adres seçilmedi.");

            // Varsayılan ürünleri sıfırla
            ResetQuickOrderPanel();
        }

        /// <summary>
        /// Ana çağrı ekranının müşteri kartını (müşteri + telefon + adres + sipariş özeti) doldurur.
        /// </summary>
        private void ShowMatchInUi(CidLookupMatch match, string phoneRaw, string phoneNorm)
        {
            // The match and numbers are stored first, so the address-selection and quick-order
            // handlers read this call's data.
            _currentMatch = match;
            _currentPhoneRaw = phoneRaw;
            _currentPhoneNorm = phoneNorm;

            // Önce hızlı sipariş panelini temizle, sonra yeni match bazlı alanları doldur.
            ResetQuickOrderPanel();

            // Müşteri / telefon
            var customer = match.Customer;
            if (customer != null)
            {
                // When FullName is blank, the name is built from first and last name; for example,
                // 'X' and null give 'X'. A result that is still blank shows the not-found text.
                var fullName = customer.FullName;
                if (string.IsNullOrWhiteSpace(fullName))
                    fullName = (customer.FirstName + " " + customer.LastName).Trim();

                txtCardName.Text = string.IsNullOrWhiteSpace(fullName) ? "(müşteri bulunamadı)" : fullName;
            }
            else
            {
                txtCardName.Text = "(müşteri bulunamadı)";
            }

            // The default phone wins, otherwise the first phone is used. It is shown as 'number
            // [normalized]'. When that phone has neither a number nor a normalized value, the
            // reply's normalized or raw number is shown instead.
            var primaryPhone = match.Phones?.FirstOrDefault(p => p.IsDefault) ?? match.Phones?.FirstOrDefault();
            if (primaryPhone != null)
            {
                var display = !string.IsNullOrWhiteSpace(primaryPhone.PhoneNumber)
                    ? primaryPhone.PhoneNumber
                    : primaryPhone.PhoneNorm;

                txtCardPhone.Text = string.IsNullOrWhiteSpace(display)
                    ? phoneNorm ?? phoneRaw ?? "-"
                    : display + "  [" + primaryPhone.PhoneNorm + "]";
            }
            else
            {
                txtCardPhone.Text = phoneNorm ?? phoneRaw ?? "-";
            }

            // Adresler
            if (lstAddresses != null)
            {
                lstAddresses.Items.Clear();

                var addrs = match.Addresses;
                if (addrs != null && addrs.Count > 0)
                {
                    // With several addresses marked default, the last one is selected; with none
                    // marked, the first is.
                    int defaultIndex = 0;
                    for (int i = 0; i < addrs.Count; i++)
                    {
                        var addr = addrs[i];
                        if (addr != null)
                        {
                            lstAddresses.Items.Add(AddressToDisplay(addr));
                            if (addr.IsDefault)
                                defaultIndex = i;
                        }
                    }
                    lstAddresses.SelectedIndex = defaultIndex;
                }
                else
                {
                    lstAddresses.Items.Add("Adres bulunamadı.");
                    // Index -1 makes BtnQuickOrder reject an order because no address is selected.
                    lstAddresses.SelectedIndex = -1;
                    ShowAddressMapStatus("Bu müşteri için adres bulunamadı.");
                }
            }


            // Bakiye (Cüzdan)
            if (match.Wallet != null && txtCardWallet != null)
            {
                // Shown with two decimals in the current culture; for example, 12.5 displays as
                // 12.50 or 12,50.
                txtCardWallet.Text = $"Cüzdan bakiyesi: {match.Wallet.Balance:0.00} TL";
            }
            else if (txtCardWallet != null)
            {
                txtCardWallet.Text = "-";
            }

            // Son sipariş özeti
            if (txtCardLastOrder != null)
            {
                var last = match.LastOrder;
                if (last == null)
                {
                    txtCardLastOrder.Text = "Son sipariş bulunamadı.";
                }
                else
                {
                    var dateStr = last.DeliveredAt;
                    DateTime dt;
                    string dtDisplay = "-";
                    // A value with a Z or an offset parses to local time, and a value without a
                    // zone is taken as local time, so ToLocalTime leaves both unchanged. Empty or
                    // unparseable text shows a dash.
                    if (!string.IsNullOrWhiteSpace(dateStr) && DateTime.TryParse(dateStr, null, DateTimeStyles.AssumeLocal, out dt))
                    {
                        dtDisplay = dt.ToLocalTime().ToString("g");
                    }

                    var line1 = $"#{last.Id} - {dtDisplay}";
                    var line2 = $"Tutar: {FormatMoney(last.Total)} TL, " +
                                $"İndirim: {FormatMoney(last.Discount)} TL, " +
                                $"Ödenen: {FormatMoney(last.Paid)} TL, " +
                                $"Bakiye: {FormatMoney(last.Balance)} TL";

                    var line3 = $"Satış tipi: {last.SaleType} / Ödeme: {last.PaymentType}";
                    var line4 = "";
                    if (last.Items != null && last.Items.Count > 0)
                    {
                        // Only the first item is summarized, however many items the order has.
                        var first = last.Items[0];
                        line4 = $"Son ürün: {first.ProductName} x {first.Quantity} (satır: {FormatMoney(first.LineTotal)} TL)";
                    }

                    var line5 = "";
                    if (!string.IsNullOrWhiteSpace(last.Note))
                        line5 = $"Not: {last.Note}";

                    txtCardLastOrder.Text = string.Join(Environment.NewLine,
                        new[] { line1, line2, line3, line4, line5 }.Where(s => !string.IsNullOrWhiteSpace(s)));
                }
            }

            // Hızlı sipariş: match.preferredProducts ile tüp / piknik / su satırlarını ayarla
            InitQuickOrderFromPreferred(match);

            // Emanet durumu (abone deposit özeti)
            if (txtDepositStatus != null)
            {
                // Any non-empty deposit text is coloured with the CidAccentBrush resource, which
                // FindResource must be able to locate.
                var depText = match.DepositSummary;
                if (!string.IsNullOrWhiteSpace(depText))
                {
                    txtDepositStatus.Text = depText;
                    txtDepositStatus.Foreground = (System.Windows.Media.Brush)FindResource("CidAccentBrush");
                }
                else
                {
                    txtDepositStatus.Text = "Abonede emanet bulunmuyor.";
                    txtDepositStatus.Foreground = System.Windows.Media.Brushes.Black;
                }
            }

            // Personel listesini çek
            _ = LoadPersonelsIfNeededAsync();
        }

        /// <summary>
        /// Adres listesinde seçim değiştiğinde, haritayı seçili adrese göre yeniler.
        /// </summary>
        private void OnAddressSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Maps the list's selected index directly onto _currentMatch.Addresses. An index
            // outside that list, including -1, shows the no-address message instead of a map.
            var addrs = _currentMatch?.Addresses;
            if (addrs == null || lstAddresses == null)
            {
                ShowAddressMapStatus("Adres seçilmedi.");
                return;
            }

            var index = lstAddresses.SelectedIndex;
            if (index < 0 || index >= addrs.Count)
            {
                ShowAddressMapStatus("Adres seçilmedi.");
                return;
            }

            var selected = addrs[index];
            // ShowAddressMapAsync is async void, so the map finishes loading after this handler
            // returns and reports its own errors.
            ShowAddressMapAsync(selected);
        }

        private void ResetAnalysisPanel()
        {
            // txtAnalysisTotal stands for the whole analysis panel; when it is missing, nothing is
            // reset.
            if (txtAnalysisTotal == null) return;

            txtAnalysisTotal.Text = "-";
            txtAnalysisAnswered.Text = "-";
            txtAnalysisMissed.Text = "-";
            txtAnalysisLastCall.Text = "-";
            txtAnalysisLastStatus.Text = "-";
            txtAnalysisAvgDuration.Text = "-";
            if (txtRecentCalls != null)
                txtRecentCalls.Text = "-";
        }

        /// <summary>
        /// Arama sonucuna göre istatistik alanlarını ve son çağrı özetini doldurur.
        /// </summary>
        private void ShowAnalysisInUi(CidLookupResponse resp)
        {
            if (resp == null)
            {
                ResetAnalysisPanel();
                return;
            }

            // The two card summaries are set to dashes first and overwritten only when the stats
            // provide a value.
            var stats = resp.Stats;

            // Son çağrı kartı için özet bilgiler
            if (txtCardLastCallSummary != null) txtCardLastCallSummary.Text = "-";
            if (txtCardLastStatusSummary != null) txtCardLastStatusSummary.Text = "-";

            if (stats == null)
            {
                txtAnalysisTotal.Text = "-";
                txtAnalysisAnswered.Text = "-";
                txtAnalysisMissed.Text = "-";
                txtAnalysisLastCall.Text = "Çağrı geçmişi bulunamadı.";
                txtAnalysisLastStatus.Text = "-";
                txtAnalysisAvgDuration.Text = "-";
                if (txtRecentCalls != null)
                    txtRecentCalls.Text = "-";
                return;
            }

            // Once stats exist, missing counts show as 0 rather than a dash.
            txtAnalysisTotal.Text = stats.TotalCalls.GetValueOrDefault().ToString();
            txtAnalysisAnswered.Text = stats.Answered.GetValueOrDefault().ToString();

            // Missed, rejected and busy calls are shown as one number; for example, 2 missed, 1
            // rejected and 0 busy display as 3.
            var missed = stats.Missed.GetValueOrDefault()
                         + stats.Rejected.GetValueOrDefault()
                         + stats.Busy.GetValueOrDefault();

            txtAnalysisMissed.Text = missed.ToString();

            if (stats.LastCallAt.HasValue)
            {
                // LastCallAt is parsed as local time, with a Z or an offset converted, so this
                // leaves it unchanged.
                var dt = stats.LastCallAt.Value.ToLocalTime();
                var lastCallText = dt.ToString("g");
                txtAnalysisLastCall.Text = lastCallText;
                if (txtCardLastCallSummary != null) txtCardLastCallSummary.Text = lastCallText;
            }
            else
            {
                txtAnalysisLastCall.Text = "-";
                // txtCardLastCallSummary zaten "-" olarak set edildi
            }

            var lastStatus = string.IsNullOrWhiteSpace(stats.LastStatus) ? "-" : stats.LastStatus;
            txtAnalysisLastStatus.Text = lastStatus;
            if (txtCardLastStatusSummary != null) txtCardLastStatusSummary.Text = lastStatus;

            // Splits the average into minutes and seconds: 135 s shows '2 dk 15 sn', and 45 s
            // shows '45 sn'. Zero or a missing value shows a dash.
            if (stats.AvgDurationSec.HasValue && stats.AvgDurationSec.Value > 0)
            {
                var sn = stats.AvgDurationSec.Value;
                var dk = sn / 60;
                var rsn = sn % 60;
                txtAnalysisAvgDuration.Text = dk > 0
                    ? $"{dk} dk {rsn} sn"
                    : $"{rsn} sn";
            }
            else
            {
                txtAnalysisAvgDuration.Text = "-";
            }

            // Son 5 çağrı listesi
            if (txtRecentCalls != null)
            {
                // Reads the reply's top-level RecentCalls, not Stats.RecentCalls, and writes every
                // entry it holds, one per line.
                var calls = resp.RecentCalls;
                if (calls == null || calls.Count == 0)
                {
                    txtRecentCalls.Text = "Son 5 çağrı bulunamadı.";
                }
                else
                {
                    var lines = calls.Select(c =>
                    {
                        var dtStr = c.CallStartedAt.HasValue
                            ? c.CallStartedAt.Value.ToLocalTime().ToString("dd.MM HH:mm")
                            : "-";

                        // Only the exact value 'out' is outgoing; anything else, including null,
                        // is shown as incoming.
                        var dir = c.Direction == "out" ? "Çıkış" : "Geliş";
                        var status = string.IsNullOrWhiteSpace(c.Status) ? "-" : c.Status;
                        var durStr = (c.DurationSec.HasValue && c.DurationSec.Value > 0)
                            ? $"{c.DurationSec.Value} sn"
                            : "-";

                        return $"{dtStr} | {dir} | {status} | {durStr}";
                    });

                    txtRecentCalls.Text = string.Join(Environment.NewLine, lines);
                }
            }
        }

        /// <summary>
        /// Returns the quick-order panel to its empty state: product ids cleared, checkboxes
        /// unchecked and disabled, quantities set to 1, and the staff box holding only its
        /// placeholder. A product becomes orderable again only when InitQuickOrderFromPreferred
        /// sets its id.
        /// </summary>
        private void ResetQuickOrderPanel()
        {
            _tubeProductId = null;
            _picnicProductId = null;
            _waterProductId = null;

            if (chkQuickTube != null)
            {
                chkQuickTube.IsChecked = false;
                chkQuickTube.IsEnabled = false;
                chkQuickTube.Content = "Tüp (atanmış ürün yok)";
            }

            if (chkQuickPicnic != null)
            {
                chkQuickPicnic.IsChecked = false;
                chkQuickPicnic.IsEnabled = false;
                chkQuickPicnic.Content = "Piknik (atanmış ürün yok)";
            }
            if (chkQuickWater != null)
            {
                chkQuickWater.IsChecked = false;
                chkQuickWater.IsEnabled = false;
                chkQuickWater.Content = "Su (atanmış ürün yok)";
            }
            if (cmbQuickPersonel != null)
            {
                cmbQuickPersonel.Items.Clear();
                cmbQuickPersonel.Items.Add("(Personel seçiniz)");
                cmbQuickPersonel.SelectedIndex = 0;
            }

            if (txtQuickTubeQty != null) txtQuickTubeQty.Text = "1";
            if (txtQuickPicnicQty != null) txtQuickPicnicQty.Text = "1";
            if (txtQuickWaterQty != null) txtQuickWaterQty.Text = "1";
        }

        // ------------------------------------------------------------
        // Hızlı Sipariş + Personel yükleme
        // ------------------------------------------------------------

        /// <summary>
        /// Backend cid/match.preferredProducts alanına göre tüp / piknik / su ürünlerini ayarlar.
        /// </summary>
        private void InitQuickOrderFromPreferred(CidLookupMatch match)
        {
            // Resets first, so a product from the previous match never stays enabled for this one.
            ResetQuickOrderPanel();

            var pref = match?.PreferredProducts;
            if (pref == null)
                return;

            // A line is enabled only with a ProductId above 0 and an existing checkbox; a
            // ProductId of 0 leaves it disabled.
            if (pref.Tube != null && pref.Tube.ProductId > 0 && chkQuickTube != null)
            {
                _tubeProductId = pref.Tube.ProductId;
                chkQuickTube.IsEnabled = true;
                chkQuickTube.Content = $"Tüp: {pref.Tube.Name}";
            }

            if (pref.Picnic != null && pref.Picnic.ProductId > 0 && chkQuickPicnic != null)
            {
                _picnicProductId = pref.Picnic.ProductId;
                chkQuickPicnic.IsEnabled = true;
                chkQuickPicnic.Content = $"Piknik: {pref.Picnic.Name}";
            }

            if (pref.Water != null && pref.Water.ProductId > 0 && chkQuickWater != null)
            {
                _waterProductId = pref.Water.ProductId;
                chkQuickWater.IsEnabled = true;
                chkQuickWater.Content = $"Su: {pref.Water.Name}";
            }
        }

        /// <summary>
        /// Backend'den personel gruplarını çeker ve quick order paneline yükler.
        /// </summary>
        private async Task LoadPersonelsIfNeededAsync()
        {
            // Fetches the staff groups every time it is called, which is once per displayed match,
            // and rebuilds the combo box. A null result is stored as an empty list, leaving only
            // the placeholder.
            if (_backend == null || cmbQuickPersonel == null)
                return;

            try
            {
                Log("Personel listesi çekiliyor...");
                // Awaited from the UI thread, so the continuation that edits the combo box resumes
                // on the UI thread as well.
                var groups = await _backend.GetPersonelsAsync();
                _personelGroups = groups ?? new List<CidDealerPersonelDto>();

                // ComboBox'ı, bayi başlığı + altındaki personeller olacak şekilde doldur
                cmbQuickPersonel.Items.Clear();
                cmbQuickPersonel.Items.Add("(Personel seçiniz)");
                cmbQuickPersonel.SelectedIndex = 0;

                foreach (var group in _personelGroups)
                {
                    // Bayi adı başlığı (seçilemez, Tag=null)
                    var headerItem = new ComboBoxItem
                    {
                        Content = $"--- {group.Name} ---",
                        IsEnabled = false,
                        IsHitTestVisible = false
                    };
                    // Headers carry no Tag and cannot be picked, so BtnQuickOrder finds a
                    // CidPersonelDto in Tag only on staff rows.
                    cmbQuickPersonel.Items.Add(headerItem);

                    foreach (var p in group.Personels)
                    {
                        var item = new ComboBoxItem
                        {
                            Content = $"   {p.Name}",
                            Tag = p
                        };
                        cmbQuickPersonel.Items.Add(item);
                    }
                }

                Log("Personel listesi hazır.");
            }
            catch (Exception ex)
            {
                Log("Personel listesi alınamadı: " + ex.Message);
            }
        }

        /// <summary>
        /// Hızlı Sipariş paneli → backend'e quick-order gönderir.
        /// Sadece en az bir ürün seçiliyse ve CID + adres varsa çalışır.
        /// </summary>
        private async void BtnQuickOrder_Click(object sender, RoutedEventArgs e)
        {
            // Sends a quick-order draft in steps: require a match and a backend, take the address
            // at the list's selected index, add one item per checked product that has an id, read
            // an optional staff member, then send. Each failed check logs and returns without
            // showing a message box.
            if (_currentMatch == null)
            {
                Log("HIZLI SİPARİŞ: Önce bir CID eşleşmesi olmalı.");
                return;
            }

            if (_backend == null)
            {
                Log("HIZLI SİPARİŞ: Backend yok, CID pasif (InitCid başarısız).");
                return;
            }

            // Adres kontrolü
            if (lstAddresses == null || lstAddresses.SelectedIndex < 0 ||
                _currentMatch.Addresses == null || lstAddresses.SelectedIndex >= _currentMatch.Addresses.Count)
            {
                Log("HIZLI SİPARİŞ: Adres seçili değil.");
                return;
            }

            // The check above keeps the index inside Addresses, so this lookup is in range.
            var selectedAddress = _currentMatch.Addresses[lstAddresses.SelectedIndex];

            // Ürün satırlarını oluştur
            var items = new List<CidQuickOrderItemDto>();

            // A checked box whose product id is null is logged and skipped, and the order
            // continues with the other products.
            if (chkQuickTube?.IsChecked == true)
            {
                if (_tubeProductId == null)
                {
                    Log("HIZLI SİPARİŞ: Bu müşteri için varsayılan tüp ürünü tanımlı değil.");
                }
                else
                {
                    // The quantity goes through ParseQty, so invalid or non-positive input becomes
                    // 1.
                    var qty = ParseQty(txtQuickTubeQty);
                    items.Add(new CidQuickOrderItemDto
                    {
                        ProductId = _tubeProductId.Value,
                        Qty = qty,
                        Price = null,   // ERP default fiyat
                        Discount = null
                    });
                }
            }

            if (chkQuickPicnic?.IsChecked == true)
            {
                if (_picnicProductId == null)
                {
                    Log("HIZLI SİPARİŞ: Bu müşteri için varsayılan piknik ürünü tanımlı değil.");
                }
                else
                {
                    var qty = ParseQty(txtQuickPicnicQty);
                    items.Add(new CidQuickOrderItemDto
                    {
                        ProductId = _picnicProductId.Value,
                        Qty = qty,
                        Price = null,
                        Discount = null
                    });
                }
            }

            if (chkQuickWater?.IsChecked == true)
            {
                if (_waterProductId == null)
                {
                    Log("HIZLI SİPARİŞ: Bu müşteri için varsayılan su ürünü tanımlı değil.");
                }
                else
                {
                    var qty = ParseQty(txtQuickWaterQty);
                    items.Add(new CidQuickOrderItemDto
                    {
                        ProductId = _waterProductId.Value,
                        Qty = qty,
                        Price = null,
                        Discount = null
                    });
                }
            }

            // When no item remains, nothing is sent.
            if (items.Count == 0)
            {
                Log("HIZLI SİPARİŞ: Geçerli ürün seçilmedi (veya ID'ler ayarsız).");
                return;
            }

            // Personel (opsiyonel)
            CidPersonelDto selectedPersonel = null;
            if (cmbQuickPersonel != null)
            {
                // Only a ComboBoxItem whose Tag is a CidPersonelDto counts. The placeholder string
                // and the group headers leave the staff member null, so no PersonelId is sent.
                if (cmbQuickPersonel.SelectedItem is ComboBoxItem cbItem &&
                cbItem.Tag is CidPersonelDto p)
                {
                    selectedPersonel = p;
                }
            }

            var personelName = selectedPersonel?.Name ?? string.Empty;


            // Sipariş taslağını logla
            var customerName = _currentMatch.Customer?.FullName ?? txtCardName.Text;
            var personelText = string.IsNullOrWhiteSpace(personelName) ? "(seçilmedi)" : personelName;

            Log("HIZLI SİPARİŞ TASLAĞI → " +
                $"Müşteri='{customerName}', AdresId={selectedAddress?.Id}, " +
                $"Ürünler=[{string.Join(", ", items.Select(i => i.ProductId))}], " +
                $"Personel={personelText}");

            try
            {
                // The button stays disabled while the request runs, and the finally block
                // re-enables it on every path, including the early returns below.
                if (btnQuickOrder != null) btnQuickOrder.IsEnabled = false;

                // Backend'e gönderilen not alanı boş bırakılıyor
                string orderNote = null;

                // Backend'in ana "caller_phone" alanı: UI'da gösterilen numarayı kullanıyoruz.
                var callerPhone = !string.IsNullOrWhiteSpace(_currentPhoneNorm)
                    ? _currentPhoneNorm
                    : _currentPhoneRaw;

                Log($"HIZLI SİPARİŞ: caller_phone={callerPhone}");

                // cid_log_id'yi de UI'da bağlı olduğu için buradan alıyoruz.
                var cidLogId = _currentCidLogId ?? _backend?.LastCidLogId;
                Log($"HIZLI SİPARİŞ: kullanılacak cid_log_id = {(cidLogId.HasValue ? cidLogId.Value.ToString() : "-")}");

                // AddressId comes from the selected address. Meta carries the source 'cid', the
                // caller number, the cid_log_id (the card's value first, the backend's latest
                // otherwise) and the optional staff id.
                var request = new CidQuickOrderRequest
                {
                    AddressId = selectedAddress.Id,
                    Note = orderNote,
                    Items = items,
                    Meta = new CidQuickOrderMetaDto
                    {
                        Source = "cid",
                        CallerPhone = callerPhone,
                        CidLogId = cidLogId,
                        PersonelId = selectedPersonel?.Id
                    }
                };

                Log("HIZLI SİPARİŞ: ERP'ye gönderiliyor...");

                // A null reply, a reply with Ok false and an exception each end in a warning or
                // error box; only Ok true reports the draft.
                var resp = await _backend.SendQuickOrderAsync(request);

                if (resp == null)
                {
                    Log("HIZLI SİPARİŞ: Sunucudan yanıt alınamadı (null).");
                    MessageBox.Show(
                        "Sunucudan yanıt alınamadı.",
                        "Hızlı Sipariş",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (!resp.Ok)
                {
                    Log($"HIZLI SİPARİŞ: Hata → {resp.Message}");
                    MessageBox.Show(
                        resp.Message ?? "Hızlı sipariş oluşturulamadı.",
                        "Hızlı Sipariş",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var draft = resp.Draft;
                // The draft may be missing even on success, and the message then says that no
                // draft info is available.
                var draftInfo = draft != null
                    ? $"Taslak #{draft.Id} (status={draft.Status})"
                    : "(taslak bilgisi yok)";

                Log($"HIZLI SİPARİŞ: Başarılı → {draftInfo}");

                MessageBox.Show(
                    $"Sipariş taslağı başarıyla oluşturuldu.\n{draftInfo}",
                    "Hızlı Sipariş",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exSend)
            {
                Log($"HIZLI SİPARİŞ: İstisna → {exSend.Message}");
                MessageBox.Show(
                    "Sipariş gönderilirken bir hata oluştu:\n" + exSend.Message,
                    "Hızlı Sipariş",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                if (btnQuickOrder != null) btnQuickOrder.IsEnabled = true;
            }

        }

        /// <summary>
        /// Quick order adet alanlarından decimal okur. Hatalı/boş girilirse 1 döner.
        /// </summary>
        private decimal ParseQty(TextBox box)
        {
            // Returns 1 for a null box, empty text, unparseable text or a value of 0 or less;
            // otherwise returns the parsed value.
            if (box == null) return 1m;

            var raw = (box.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(raw)) return 1m;

            // "0.5" / "0,5" ikisini de kabul et
            raw = raw.Replace(',', '.');

            // Parsed with the invariant culture after commas are turned into dots: '0,5' gives
            // 0.5, and '0' parses but is then turned into 1.
            if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var val))
                return 1m;

            if (val <= 0m) return 1m;

            return val;
        }

        // ------------------------------------------------------------
        // Helperlar
        // ------------------------------------------------------------

        /// <summary>
        /// Listede gösterilecek satır.
        /// </summary>
        private static string AddressToDisplay(CidAddressSummary addr)
        {
            // Builds one list row. The main text is FullAddress, or else neighbourhood, street and
            // door number joined by spaces. A Badge, or else a Label, is prefixed unless the text
            // already starts with it. Default addresses get a star and others two spaces; for
            // example, a default address with Badge 'Ev' and FullAddress 'A Sk. 5' shows '★ Ev – A
            // Sk. 5'.
            if (addr == null)
                return "(adres yok)";

            var main = addr.FullAddress;
            if (string.IsNullOrWhiteSpace(main))
            {
                main = (addr.Neighborhood + " " + addr.Street + " " + addr.DoorNumber).Trim();
            }

            if (string.IsNullOrWhiteSpace(main))
                main = "(adres satırı yok)";

            // Başlık: önce Badge varsa onu kullan (Ev, Ailem, Akrabam … gibi custom label’lar backend’den geliyor)
            string label = null;
            if (!string.IsNullOrWhiteSpace(addr.Badge))
                label = addr.Badge;
            else if (!string.IsNullOrWhiteSpace(addr.Label))
                label = addr.Label;

            var text = main;
            if (!string.IsNullOrWhiteSpace(label) && !main.StartsWith(label))
                text = label + " – " + main;

            if (!addr.IsDefault)
                return "  " + text;  // hizalama için baştan 2 boşluk

            return "★ " + text;
        }

        /// <summary>
        /// Seçili adres için harita gösterir. Adres koordinatı veritabanından gelir; kullanıcı hiçbir şey girmez.
        /// </summary>
        private async void ShowAddressMapAsync(CidAddressSummary addr)
        {
            // Checks the coordinates, stores an external map link, then navigates the embedded
            // WebView2 to a map around the point. Coordinate problems go through
            // ShowAddressMapStatus, which clears the link. A WebView2 failure goes through
            // ShowWebViewMessage, which keeps the link so the open button still works.
            if (addr == null)
            {
                ShowAddressMapStatus("Adres seçilmedi.");
                return;
            }

            if (!addr.Lat.HasValue || !addr.Lng.HasValue)
            {
                ShowAddressMapStatus("Bu adres için konum kayıtlı değil.");
                return;
            }

            var lat = addr.Lat.Value;
            var lng = addr.Lng.Value;

            // Latitude must lie within -90..90 and longitude within -180..180 degrees; anything
            // outside counts as invalid.
            if (lat < -90 || lat > 90 || lng < -180 || lng > 180)
            {
                ShowAddressMapStatus("Bu adresin konum bilgisi geçersiz görünüyor.");
                return;
            }

            // Six decimals with the invariant culture, so the link always uses a dot; for example,
            // 10.5 becomes '10.500000' even under a comma-decimal culture.
            var latText = lat.ToString("0.000000", CultureInfo.InvariantCulture);
            var lngText = lng.ToString("0.000000", CultureInfo.InvariantCulture);
            _currentAddressMapUrl = "https://www.google.com/maps?q=" + Uri.EscapeDataString(latText + "," + lngText);

            if (txtAddressMapCoord != null)
                txtAddressMapCoord.Text = latText + ", " + lngText;

            if (btnOpenAddressMap != null)
                btnOpenAddressMap.IsEnabled = true;

            if (txtAddressMapStatus != null)
            {
                txtAddressMapStatus.Text = "Konum yükleniyor...";
                txtAddressMapStatus.Visibility = Visibility.Collapsed;
            }

            // Without a map control, the coordinate text and the link are still set, so the
            // external open button keeps working.
            if (mapAddressWebView == null)
                return;

            mapAddressWebView.Visibility = Visibility.Visible;

            try
            {
                await EnsureMapWebViewReadyAsync();

                // Initialization that finishes without a CoreWebView2 is handled like a failure.
                if (mapAddressWebView.CoreWebView2 == null)
                {
                    ShowWebViewMessage("Harita yüklenemedi. Haritada Aç butonunu kullanabilirsiniz.");
                    return;
                }

                mapAddressWebView.CoreWebView2.Navigate(MapEmbedUrl(lat, lng));
            }
            catch (Exception ex)
            {
                ShowWebViewMessage("Harita yüklenemedi. Haritada Aç butonunu kullanabilirsiniz.");
                Log("HARİTA: WebView2 yükleme hatası → " + ex.Message);
            }
        }

        /// <summary>
        /// Points WebView2 at a per-user data folder. CreationProperties only take effect before
        /// the core is created, hence the check for an existing CoreWebView2 and the flag that
        /// makes this run once.
        /// </summary>
        private void ConfigureMapWebView()
        {
            if (mapAddressWebView == null)
                return;

            if (_mapWebViewCreationPropertiesConfigured)
                return;

            if (mapAddressWebView.CoreWebView2 != null)
                return;

            mapAddressWebView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
            {
                UserDataFolder = GetLocalWebView2UserDataFolder()
            };
            _mapWebViewCreationPropertiesConfigured = true;
        }

        /// <summary>
        /// The folder sits under LocalApplicationData and is created if absent; CreateDirectory
        /// does nothing for a folder that already exists.
        /// </summary>
        private static string GetLocalWebView2UserDataFolder()
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELVALIO", "CidClient", "WebView2");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Returns at once when the core already exists. Otherwise all callers share
        /// _mapWebViewEnsureTask. On failure the field is cleared before rethrowing, so a later map
        /// request starts a new attempt.
        /// </summary>
        private async Task EnsureMapWebViewReadyAsync()
        {
            if (mapAddressWebView == null || mapAddressWebView.CoreWebView2 != null)
                return;

            ConfigureMapWebView();
            if (_mapWebViewEnsureTask == null)
                _mapWebViewEnsureTask = mapAddressWebView.EnsureCoreWebView2Async();

            try
            {
                await _mapWebViewEnsureTask;
            }
            catch
            {
                _mapWebViewEnsureTask = null;
                throw;
            }

            if (mapAddressWebView.CoreWebView2 != null)
            {
                // Applied once the core exists, because these settings are only reachable through
                // CoreWebView2.
                mapAddressWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                mapAddressWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            }
        }

        /// <summary>
        /// Used when there is no usable location: it clears the link, disables the open button,
        /// hides the map and shows the message. Navigating to an empty page keeps the previous map
        /// out of the view the next time it is shown, and any error while doing so is ignored.
        /// </summary>
        private void ShowAddressMapStatus(string message)
        {
            _currentAddressMapUrl = null;
            if (btnOpenAddressMap != null)
                btnOpenAddressMap.IsEnabled = false;

            if (txtAddressMapCoord != null)
                txtAddressMapCoord.Text = "-";

            if (mapAddressWebView != null)
            {
                mapAddressWebView.Visibility = Visibility.Collapsed;
                try
                {
                    if (mapAddressWebView.CoreWebView2 != null)
                        mapAddressWebView.NavigateToString("<html><body></body></html>");
                }
                catch
                {
                    // Harita temizlenemezse sessizce devam et.
                }
            }

            if (txtAddressMapStatus != null)
            {
                txtAddressMapStatus.Text = message;
                txtAddressMapStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Used when only the embedded view failed. The link set by ShowAddressMapAsync is kept,
        /// and the open button stays enabled when a link exists.
        /// </summary>
        private void ShowWebViewMessage(string message)
        {
            if (mapAddressWebView != null)
                mapAddressWebView.Visibility = Visibility.Collapsed;

            if (txtAddressMapStatus != null)
            {
                txtAddressMapStatus.Text = message;
                txtAddressMapStatus.Visibility = Visibility.Visible;
            }

            if (btnOpenAddressMap != null)
                btnOpenAddressMap.IsEnabled = !string.IsNullOrWhiteSpace(_currentAddressMapUrl);
        }

        /// <summary>
        /// Builds an OpenStreetMap embed URL with a box of ±0.004 degrees around the point and a
        /// marker on it. For lat 10 and lng 20 the box is roughly 19.996,9.996,20.004,10.004 (west,
        /// south, east, north), with the commas escaped as %2C.
        /// </summary>
        private static string MapEmbedUrl(double lat, double lng)
        {
            const double zoomBoxDelta = 0.004; // ~yakın şehir alanı; detay görünüm için.
            var lngMin = (lng - zoomBoxDelta).ToString(CultureInfo.InvariantCulture);
            var latMin = (lat - zoomBoxDelta).ToString(CultureInfo.InvariantCulture);
            var lngMax = (lng + zoomBoxDelta).ToString(CultureInfo.InvariantCulture);
            var latMax = (lat + zoomBoxDelta).ToString(CultureInfo.InvariantCulture);
            var latText = lat.ToString(CultureInfo.InvariantCulture);
            var lngText = lng.ToString(CultureInfo.InvariantCulture);

            return "https://www.openstreetmap.org/export/embed.html?" +
                   "bbox=" + Uri.EscapeDataString(lngMin + "," + latMin + "," + lngMax + "," + latMax) +
                   "&layer=mapnik" +
                   "&marker=" + Uri.EscapeDataString(latText + "," + lngText);
        }

        /// <summary>
        /// Opens the stored link through the shell, which hands it to the default browser. Without
        /// a link, only an information box appears.
        /// </summary>
        private void BtnOpenAddressMap_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentAddressMapUrl))
            {
                MessageBox.Show("Bu adres için açılacak konum bulunamadı.", "Adres Konumu",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _currentAddressMapUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Harita tarayıcıda açılamadı:\n" + ex.Message,
                    "Adres Konumu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Manuel test: sabit bir numara ile arama akışını tetikler.
        /// </summary>
        private async void BtnTestCall_Click(object sender, RoutedEventArgs e)
        {
            // Runs the normal lookup path with a fixed test number. The result arrives through
            // OnLookupCompleted as it would for a real call, but in this window rather than a new
            // one.
            if (_backend == null)
            {
                Log("TEST: Backend yok, CID pasif.");
                return;
            }

            var testPhone = "05550000000";
            Log("TEST: StartLookupForPhoneAsync. Numara=" + testPhone);
            await StartLookupForPhoneAsync(testPhone, null, "MANUAL TEST – butondan tetik");
        }

        // ------------------------------------------------------------
        // LOG / STATUS HELPER
        // ------------------------------------------------------------

        private void SetStatus(string text)
        {
            if (txtStatus != null)
                txtStatus.Text = text;
        }

        /// <summary>
        /// Appends a timestamped line, keeps the box to its last 20000 characters, and appends the
        /// same line to a file in the background. It touches txtLog, so it must run on the UI
        /// thread; backend messages come through LogFromBackend for that reason.
        /// </summary>
        private void Log(string msg)
        {
            if (txtLog == null) return;

            var line = $"{DateTime.Now:HH:mm:ss} {msg}";
            txtLog.AppendText(line + Environment.NewLine);
            txtLog.ScrollToEnd();

            const int MaxLogChars = 20000;
            if (txtLog.Text.Length > MaxLogChars)
            {
                // Drops the oldest characters: for example, a 20050-character log loses its first
                // 50, and the cut can fall in the middle of a line.
                int removeCount = txtLog.Text.Length - MaxLogChars;
                txtLog.Text = txtLog.Text.Substring(removeCount, MaxLogChars);
            }

            // Debug log dosyası (arka planda, UI'ı bloklama)
            // The file write runs on a pool thread and any error is swallowed. The relative file
            // name resolves against the process's current directory.
            _ = Task.Run(() =>
            {
                try
                {
                    File.AppendAllText("cid-debug.log", line + Environment.NewLine);
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Backend log events may arrive on another thread, so they are marshalled synchronously to
        /// the UI thread before Log touches txtLog.
        /// </summary>
        private void LogFromBackend(string msg)
        {
            Dispatcher.Invoke(() => Log(msg));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X butonu basıldığında ana pencere sadece gizlensin.
            if (!_reallyClose && _isPrimary)
            {
                // Unless CloseForReal was called, closing only hides the primary window, and it
                // keeps its backend and listener. A call window closes and releases its backend.
                e.Cancel = true;
                Hide();
                return;
            }

            // Gercek çikis: arka plan işlerini temizle, kaynaklari birak
            if (_cidShowClient != null)
            {
                // Handlers are detached before Dispose, so no further event reaches the closing
                // window.
                _cidShowClient.CallerIdReceived -= OnCidCallerId;
                _cidShowClient.SignalReceived -= OnCidSignal;
                _cidShowClient.ListenerHealthChanged -= OnCidListenerHealthChanged;
                _cidShowClient.Dispose();
                _cidShowClient = null;
            }

            if (_backend != null)
            {
                _backend.Dispose();
                _backend = null;
            }

            base.OnClosing(e);
        }

        /// <summary>
        /// Stores the numbers on the window and passes them to the backend unchanged, together with
        /// argusNote. The task ends when the backend call does. The card is filled only by
        /// OnLookupCompleted, which handles the backend's LookupCompleted event.
        /// </summary>
        public async Task StartLookupForPhoneAsync(string rawPhone, string normalizedPhone = null, string argusNote = null)
        {
            if (_backend == null)
            {
                Log("StartLookupForPhoneAsync: Backend yok.");
                return;
            }

            _currentPhoneRaw = rawPhone;
            _currentPhoneNorm = normalizedPhone;  // -> burada normalize etmiyoruz

            var displayNumber = normalizedPhone ?? rawPhone ?? "-";
            Log("CALL WINDOW: HandleIncomingCallAsync başlatılıyor. Numara=" + displayNumber);

            // Burada normalize edilmiyor; gelen numara backend'e olduğu gibi gönderiliyor.
            await _backend.HandleIncomingCallAsync(rawPhone, normalizedPhone, argusNote);
        }

        /// <summary>
        /// Loads the customer's orders and binds resp.Orders to OrdersGrid, while a null or not-Ok
        /// reply empties the grid. Exceptions are only logged, and the grid keeps whatever it
        /// showed before.
        /// </summary>
        private async Task LoadOrdersForCustomerAsync(int customerId)
        {
            if (_backend == null)
                return;

            try
            {
                var resp = await _backend.GetCustomerOrdersAsync(customerId);

                Dispatcher.Invoke(() =>
                {
                    if (resp != null && resp.Ok)
                        OrdersGrid.ItemsSource = resp.Orders;
                    else
                        OrdersGrid.ItemsSource = null;
                });
            }
            catch (Exception ex)
            {
                Log("BACKEND ERROR: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets both panels first, because ResetSearchPanel clears the phone fields and
        /// cid_log_id. It then stores this reply's numbers and the backend's cid_log_id for linking
        /// or creating a customer, shows the match tab, prefills its phone box and switches to it.
        /// </summary>
        private void ShowUnknownNumberUi(CidLookupResponse resp)
        {
            ResetSearchPanel();
            ResetAnalysisPanel();

            if (OrdersGrid != null)
                OrdersGrid.ItemsSource = null;

            _currentPhoneRaw = resp.PhoneRaw;
            _currentPhoneNorm = resp.PhoneNorm;
            _currentMatch = null;
            _currentCidLogId = _backend?.LastCidLogId;

            var phone = _currentPhoneNorm ?? _currentPhoneRaw ?? "-";

            if (txtCardName != null) txtCardName.Text = "(kayıt bulunamadı)";
            if (txtCardPhone != null) txtCardPhone.Text = phone;
            if (txtCardLastOrder != null) txtCardLastOrder.Text = "Bu numaraya ait kayıtlı müşteri bulunamadı.";
            if (txtDepositStatus != null)
            {
                txtDepositStatus.Text = "-";
                txtDepositStatus.Foreground = System.Windows.Media.Brushes.Black;
            }

            // Bilinmeyen numara: Veritabanı sekmesini göster ve ona geç
            if (tabMatch != null) tabMatch.Visibility = Visibility.Visible;
            if (btnTabMatch != null) btnTabMatch.Visibility = Visibility.Visible;

            if (txtMatchInfo != null)
                txtMatchInfo.Text = $"Bu numara ({phone}) sistemde kayıtlı değil.\nVar olan bir müşteriyle eşleştirebilir veya yeni müşteri kaydı açabilirsiniz.";
            if (txtMatchPhone != null) txtMatchPhone.Text = phone;

            SwitchTab(MainTab.Match);
        }

        private void BtnNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Opens the create-customer page in the default browser, passing the current number
            // (normalized first) as an escaped query value plus cid=1. A trailing slash on
            // ApiBaseUrl is trimmed, so the path joins with a single slash.
            var phone = _currentPhoneNorm ?? _currentPhoneRaw;
            if (string.IsNullOrWhiteSpace(phone))
            {
                MessageBox.Show("Formu açmak için bir telefon numarası bulunamadı.", "Yeni Müşteri",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var url = (_settings.ApiBaseUrl?.TrimEnd('/') ?? "") + "/customers/create?phone=" +
                          Uri.EscapeDataString(phone) + "&cid=1";
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                Log("Yeni müşteri formu tarayıcıda açıldı: " + url);
            }
            catch (Exception exBrowser)
            {
                MessageBox.Show("Tarayıcı açılamadı:\n" + exBrowser.Message, "Yeni Müşteri",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets _reallyClose before Close, so OnClosing releases the listener and backend instead
        /// of hiding the window.
        /// </summary>
        public void CloseForReal()
        {
            _reallyClose = true;
            Close();
        }

        /// <summary>
        /// Null gives '-'; otherwise the value is shown with two decimals in the current culture,
        /// for example 7 as '7.00' or '7,00'.
        /// </summary>
        internal static string FormatMoney(decimal? v) => v.HasValue ? v.Value.ToString("0.00") : "-";

        // ------------------------------------------------------------
        // Müşteri eşleştirme modelleri
        // ------------------------------------------------------------

        public class CidSearchCustomerResultDto
        {
            /// <summary>
            /// The customer id that BtnLinkPhoneFromMatch_Click passes to LinkPhoneAsync when this
            /// row is selected.
            /// </summary>
            public int Id { get; set; }
            public string FullName { get; set; }
            public string AddressSummary { get; set; }
            public List<string> Phones { get; set; }
            public DateTime? LastOrderAt { get; set; }

            /// <summary>
            /// PhonesDisplay joins the phones with ', ' or gives '-' when there are none.
            /// LastOrderSummary converts the time with ToLocalTime and shows it in the short 'g'
            /// format, or '-' when it is missing.
            /// </summary>
            public string PhonesDisplay =>
                (Phones == null || Phones.Count == 0)
                    ? "-"
                    : string.Join(", ", Phones);

            public string LastOrderSummary =>
                LastOrderAt.HasValue
                    ? LastOrderAt.Value.ToLocalTime().ToString("g")
                    : "-";
        }

        public class CidSearchCustomerQuery
        {
            /// <summary>
            /// Each field holds trimmed text from a match-tab box and may be null.
            /// </summary>
            public string Name { get; set; }
            public string Phone { get; set; }
            public string Mahalle { get; set; }
            public string Street { get; set; }
            public string Building { get; set; }
        }

        private enum MainTab
        {
            /// <summary>
            /// Each value selects one panel and its button in SwitchTab.
            /// </summary>
            Customer,
            Shopping,
            CallAnalysis,
            Match
        }
    }
}
