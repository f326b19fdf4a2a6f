/*
 * Drives a sign-up form: the view binds to the generated observable properties, and the SignUp
 * command checks the fields in order, posts a SignUpDto to the server and routes the reply to
 * navigation, dialogs or the status text. IsBusySignUp and AcceptedTerms together feed CanSignUp,
 * so the view can disable the button while a request runs or until the terms are accepted. The two
 * link commands read URLs from the shared app settings and open them in the shell. Cancel returns
 * to the previous page.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Auths;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels
{
    public partial class SignUpVM : ObservableObject
    {
        [ObservableProperty]
        private string username = string.Empty;

        [ObservableProperty]
        private string email = string.Empty;

        [ObservableProperty]
        private string password = string.Empty;

        [ObservableProperty]
        private string name = string.Empty;

        [ObservableProperty]
        private string referralCode = string.Empty;

        /// <summary>
        /// Changing this re-raises CanSignUp, because that property is computed from it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSignUp))]
        private bool acceptedTerms;

        [ObservableProperty]
        private string statusMessage = string.Empty;

        /// <summary>
        /// Each focus flag is set to true only when its matching field fails validation.
        /// </summary>
        [ObservableProperty]
        private bool focusUsername;

        [ObservableProperty]
        private bool focusEmail;

        [ObservableProperty]
        private bool focusPassword;

        [ObservableProperty]
        private bool focusName;

        /// <summary>
        /// Also re-raises CanSignUp, so the button state tracks a running request.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSignUp))]
        private bool isBusySignUp;

        private readonly INavigationService _navigation;
        private readonly IPageNavigationService _pageNavigation;

        /// <summary>
        /// Example: terms accepted and no request running gives true; either one missing gives
        /// false.
        /// </summary>
        public bool CanSignUp => AcceptedTerms && !IsBusySignUp;

        /// <summary>
        /// Each queued snackbar message stays visible for two seconds.
        /// </summary>
        public ISnackbarMessageQueue SignUpMessageQueue { get; } =
            new SnackbarMessageQueue(TimeSpan.FromSeconds(2));

        public SignUpVM(INavigationService navigation, IPageNavigationService pageNavigation)
        {
            _navigation = navigation;
            _pageNavigation = pageNavigation;
        }

        [RelayCommand]
        private async Task SignUpAsync()
        {
            // The busy flag is set before validation. The early returns below sit outside the
            // try/finally, so each one has to clear it itself.
            IsBusySignUp = true;
            StatusMessage = string.Empty;

            // Validation
            if (string.IsNullOrWhiteSpace(Username))
            {
                FocusUsername = true;
                StatusMessage = "Vui lòng nhập tên đăng nhập.";
                IsBusySignUp = false;
                return;
            }

            if (string.IsNullOrWhiteSpace(Email))
            {
                FocusEmail = true;
                StatusMessage = "Vui lòng nhập Email.";
                IsBusySignUp = false;
                return;
            }

            // Only runs once Email is known to be non-blank, so the blank and malformed cases get
            // separate messages.
            if (!IsValidEmail(Email))
            {
                FocusEmail = true;
                StatusMessage = "Email không hợp lệ.";
                IsBusySignUp = false;
                return;
            }

            if (string.IsNullOrWhiteSpace(Password))
            {
                FocusPassword = true;
                StatusMessage = "Vui lòng nhập mật khẩu.";
                IsBusySignUp = false;
                return;
            }

            if (string.IsNullOrWhiteSpace(Name))
            {
                FocusName = true;
                StatusMessage = "Vui lòng nhập tên hiển thị cửa hàng.";
                IsBusySignUp = false;
                return;
            }

            // Checked last, after every text field has passed.
            if (!AcceptedTerms)
            {
                StatusMessage = "Vui lòng đồng ý với điều khoản sử dụng và chính sách bảo mật.";
                IsBusySignUp = false;
                return;
            }

            // ReferralCode is sent as it is, so an untouched field goes out as an empty string.
            SignUpDto signUpDto = new SignUpDto
            {
                email = Email,
                username = Username,
                password = Password,
                name = Name,
                referredBy = ReferralCode,
                deviceInfo = Helper.GetCurrentDeviceInfo()
            };

            try
            {
                var response = await ApiClient.PostAsync<SignUpDto, string>(
                      $"{AppConfig.ServerC2BaseUrl}/auth/v1/signup",
                      signUpDto,
                      null);

                // Both checks must hold. A reply with Success set but any status other than 200
                // falls through to the error dialogs.
                if (response.Success && response.StatusCode == 200)
                {
                    // Check xem backend có trả về cờ đặc biệt trong Data không
                    if (response.Data == "NEED_EMAIL_CONFIRMATION")
                    {
                        // Nếu cần xác minh email -> Hiển thị thông báo thành công ngắn
                        SignUpMessageQueue.Enqueue("Đăng ký thành công!");

                        // Gives the snackbar a moment to show before the page is replaced.
                        await Task.Delay(800);

                        _pageNavigation.NavigateTo<ConfirmIdentityPage, ConfirmIdentityParameter>(
                                new ConfirmIdentityParameter { Email = this.Email });
                    }
                    else
                    {
                        // These two referral results come back on the success path. They show a
                        // warning and stay on this page instead of navigating.
                        if (response.Data == "REFERRED_CODE_INVALID")
                        {
                            await MaterialDialogHelper.ShowWarningAsync("Mã giới thiệu không hợp lệ.", "Cảnh báo");
                        }
                        else if (response.Data == "SAME_PERSON_DETECTED")
                        {
                            await MaterialDialogHelper.ShowWarningAsync("Phải được giới thiệu bởi người khác.", "Cảnh báo");
                        }
                        else
                        {
                            // Builds the login page by hand so the success text can be handed to
                            // the new view model.
                            var loginPage = new LoginPage(
                            new LoginVM(_navigation, _pageNavigation, "Đăng ký thành công!"));
                            _pageNavigation.NavigateTo(loginPage, null);
                        }
                    }

                    // Still passes through finally, so the busy flag is cleared on every exit from
                    // the try.
                    return;
                }
                else
                {
                    // The error body is compared as a raw string. A 400 with any other body
                    // reaches the generic dialog.
                    if (!response.Success && response.StatusCode == 400 && response.RawErrorJson == "DUPLICATED_USER_NAME")
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn tên đăng nhập khác.", "Tên đăng nhập đã tồn tại");
                        return;
                    }
                    else if (!response.Success && response.StatusCode == 400 && response.RawErrorJson == "DUPLICATED_EMAIL")
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Vui lòng chọn email khác.", "Email đã tồn tại");
                        return;
                    }
                    else
                    {
                        await MaterialDialogHelper.ShowErrorAsync("Không thể đăng ký tài khoản, vui lòng kiểm tra lại thông tin.", "Lỗi");
                        return;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the request or the dialogs ends up here. The form stays
                // filled so the user can retry.
                StatusMessage = "Đăng ký thất bại. Vui lòng thử lại.";
            }
            finally
            {
                IsBusySignUp = false;
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            _pageNavigation.GoBack(null);
        }

        [RelayCommand]
        private void OpenTerms()
        {
            // The settings may be null or may lack the key. Either case leaves the URL empty.
            var config = GlobalCurrentUserState.Instance.AppSetings;
            string urlTerm = string.Empty;
            if (config != null && config.ContainsKey("TERMS_OF_SERVICES_URL"))
            {
                urlTerm = config["TERMS_OF_SERVICES_URL"];
            }

            // With no URL, the command does nothing.
            if (string.IsNullOrEmpty(urlTerm)) // Không thể lấy link từ mây nên hiệu ứng không làm gì cả
            {
                return;
            }

            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // Without it, Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = urlTerm,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        [RelayCommand]
        private void OpenPrivacy()
        {
            // Same lookup as OpenTerms, but with the privacy-policy key.
            var config = GlobalCurrentUserState.Instance.AppSetings;
            string privacyUrl = string.Empty;
            if (config != null && config.ContainsKey("PRIVACY_POLICY_URL"))
            {
                privacyUrl = config["PRIVACY_POLICY_URL"];
            }

            if (string.IsNullOrEmpty(privacyUrl)) // Không thể lấy link từ mây nên hiệu ứng không làm gì cả
            {
                return;
            }

            try
            {
                // Launch failures are caught and ignored, so the page stays as it was.
                Process.Start(new ProcessStartInfo
                {
                    FileName = privacyUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses with MailAddress, which throws on malformed input; that case returns false.
        /// </summary>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}
