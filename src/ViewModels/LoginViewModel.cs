/*
 * Drives the login screen: the user first passes a Turnstile check, then login runs a
 * required-update check, calls ApiService.LoginAsync and stores credentials, token and user
 * through ConfigService. LoginCommand is enabled only after verification and
 * VerifyTurnstileCommand only before it; both are disabled while IsLoading is set. A successful
 * login is handed to OnLoginSuccess subscribers, and a rejected or HTTP-failed login clears the
 * verification so it must be repeated.
 */
using System;
using System.Threading.Tasks;
using KatipBrowser.Models;
using KatipBrowser.Helpers;
using KatipBrowser.Services;

namespace KatipBrowser.ViewModels
{
    /// <summary>
    /// Login ekranının ViewModel'i
    /// Cloudflare Turnstile doğrulaması desteği
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private readonly ApiService _apiService;
        private readonly ConfigService _configService;
        private readonly TurnstileService _turnstileService;

        private string _username = string.Empty;
        private string _password = string.Empty;
        private bool _rememberMe;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Colors are hex strings bound by the view: grey for neutral, amber while waiting, red for
        /// errors, green for success.
        /// </summary>
        private string _statusColor = "#94a3b8";
        private bool _isLoading;
        private bool _isTurnstileVerified;
        private string _turnstileStatus = "Doğrulama yapılmadı";

        // ========== Properties ==========

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set => SetProperty(ref _rememberMe, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Turnstile doğrulaması tamamlandı mı?
        /// </summary>
        public bool IsTurnstileVerified
        {
            get => _isTurnstileVerified;
            set => SetProperty(ref _isTurnstileVerified, value);
        }

        /// <summary>
        /// Turnstile doğrulama durumu mesajı
        /// </summary>
        public string TurnstileStatus
        {
            get => _turnstileStatus;
            set => SetProperty(ref _turnstileStatus, value);
        }

        // ========== Events ==========

        public event Action<LoginResponse>? OnLoginSuccess;

        // ========== Commands ==========

        public AsyncRelayCommand LoginCommand { get; }
        public AsyncRelayCommand VerifyTurnstileCommand { get; }

        public string AppVersion { get; }

        // ========== Constructor ==========

        public LoginViewModel(ApiService apiService, ConfigService configService, TurnstileService turnstileService)
        {
            _apiService = apiService;
            _configService = configService;
            _turnstileService = turnstileService;

            // Get app version — prefer the installed Velopack version
            try
            {
                var updateManager = new Velopack.UpdateManager(
                    "https://updates.portal.example/releases/", null, null);
                AppVersion = updateManager.IsInstalled
                    ? $"v{updateManager.CurrentVersion}"
                    : $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "dev"} (dev)";
            }
            catch
            {
                AppVersion = $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?"}";
            }

            // Login requires a completed verification; verification is offered only until it
            // succeeds.
            LoginCommand = new AsyncRelayCommand(
                ExecuteLogin, 
                () => !IsLoading && IsTurnstileVerified);

            VerifyTurnstileCommand = new AsyncRelayCommand(
                ExecuteTurnstileVerify,
                () => !IsLoading && !IsTurnstileVerified);

            // Turnstile token alındığında
            _turnstileService.OnTokenReceived += (token) =>
            {
                // Dispatcher.Invoke applies the updates on the UI thread, where bound properties
                // are changed. This handler is the only place that sets IsTurnstileVerified to
                // true.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    IsTurnstileVerified = true;
                    TurnstileStatus = "✅ Doğrulama başarılı";
                    StatusMessage = "Güvenlik doğrulaması tamamlandı. Giriş yapabilirsiniz.";
                    StatusColor = "#4ade80";
                });
            };

            // Prefills the form only when the saved config says to remember credentials; otherwise
            // the fields stay empty.
            LoadSavedCredentials();
        }

        private void LoadSavedCredentials()
        {
            var config = _configService.Load();
            if (config.RememberCredentials)
            {
                Username = config.SavedUsername;
                Password = config.SavedPassword;
                RememberMe = true;
            }
        }

        /// <summary>
        /// Waits up to 300 seconds for a token. Success is reported by the OnTokenReceived handler,
        /// so this method handles only the timeout (empty token) and error paths, and always clears
        /// IsLoading.
        /// </summary>
        private async Task ExecuteTurnstileVerify()
        {
            IsLoading = true;
            TurnstileStatus = "⏳ Doğrulama bekleniyor...";
            StatusMessage = "Açılan tarayıcıda doğrulamayı tamamlayın...";
            StatusColor = "#fbbf24";

            try
            {
                var token = await _turnstileService.StartAndWaitForTokenAsync(timeoutSeconds: 300);
                
                if (string.IsNullOrEmpty(token))
                {
                    TurnstileStatus = "❌ Doğrulama başarısız";
                    StatusMessage = "Güvenlik doğrulaması zaman aşımına uğradı. Tekrar deneyin.";
                    StatusColor = "#f87171";
                }
            }
            catch (Exception ex)
            {
                TurnstileStatus = "❌ Hata";
                StatusMessage = $"Doğrulama hatası: {ex.Message}";
                StatusColor = "#f87171";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task ExecuteLogin()
        {
            // Empty or whitespace fields are rejected before IsLoading is set, so no request is
            // made.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
            {
                StatusMessage = "Kullanıcı adı ve şifre giriniz";
                StatusColor = "#f87171";
                return;
            }

            IsLoading = true;
            StatusMessage = "Giriş yapılıyor...";
            StatusColor = "#94a3b8";

            try
            {
                // When the required-update check returns false, the application shuts down instead
                // of logging in; the check's progress messages go to StatusMessage.
                if (!await RequiredUpdateService.EnsureCurrentAsync(message => StatusMessage = message))
                {
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // A missing Turnstile token is sent as an empty string rather than null.
                var request = new LoginRequest
                {
                    UserName = Username,
                    Password = Password,
                    TurnstileToken = _turnstileService.Token ?? string.Empty
                };

                // LoginAsync also stores the returned token in ApiService for later calls.
                var response = await _apiService.LoginAsync(request);

                // Both a token and a user object are required; a response lacking either counts as
                // a failed login.
                if (response?.Token != null && response.User != null)
                {
                    // Save credentials
                    _configService.SaveCredentials(Username, Password, RememberMe);
                    // After the credentials, which are saved together with the RememberMe flag,
                    // the token and the user's id and full name are persisted through
                    // ConfigService.
                    _configService.UpdateToken(response.Token);
                    _configService.UpdateUser(response.User.Id, response.User.FullName);

                    StatusMessage = $"Hoş geldiniz, {response.User.FullName}!";
                    StatusColor = "#4ade80";

                    // Navigate to main
                    OnLoginSuccess?.Invoke(response);
                }
                else
                {
                    StatusMessage = "Giriş başarısız. Lütfen bilgilerinizi kontrol edin.";
                    StatusColor = "#f87171";
                    
                    // Reset Turnstile on failure
                    _turnstileService.Reset();
                    // Clearing the flag disables LoginCommand again, so a failed attempt needs a
                    // fresh verification.
                    IsTurnstileVerified = false;
                    TurnstileStatus = "Doğrulama yapılmadı";
                }
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Besides network failures, this catches non-success statuses thrown by
                // LoginAsync, such as rejected credentials, so these also reset verification.
                StatusMessage = $"Bağlantı hatası: {ex.Message}";
                StatusColor = "#f87171";
                
                _turnstileService.Reset();
                IsTurnstileVerified = false;
                TurnstileStatus = "Doğrulama yapılmadı";
            }
            catch (Exception ex)
            {
                // Other exceptions leave the verification flags untouched.
                StatusMessage = $"Hata: {ex.Message}";
                StatusColor = "#f87171";
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
