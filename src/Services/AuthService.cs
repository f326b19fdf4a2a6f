/*
 * Static backend calls that load app settings, check a bearer token against the current-user
 * endpoint, log in and sign out, all through ApiClient with AppConfig.ServerC2BaseUrl as the base.
 * Results go into shared state through GlobalCurrentUserActions and FeatureActions.
 * VerifyTokenAsync also writes the login fields of ConfigService.Config and saves them. Most
 * methods turn any failure into null, false or an empty settings map. VerifyTokenAsync has no
 * catch, so any exception thrown during it reaches the caller.
 */
using Ralvelia.State;
using Ralvelia.Models;
using System.Net.Http;
using System.Text.Json;
using Ralvelia.Config;
using Ralvelia.Utils;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Security.Authentication;
using Ralvelia.Actions;

namespace Ralvelia.Services
{
    public static class AuthService
    {
        private static readonly LoggingHttpClient client = new LoggingHttpClient();

        // async function to get app settings
        public static async Task GetAppSettings()
        {
            try
            {
                // The path ends with a segment from Helper.GetEncryptedPlaintextMerchantOrder,
                // built anew on each call; every value of the returned map goes through
                // Helper.Decrypt below.
                ApiResponse<Dictionary<string, string>> apiResponse = await ApiClient.GetAsync<Dictionary<string, string>>(AppConfig.ServerC2BaseUrl + "/auth/v1/app_settings_v3/" + Helper.GetEncryptedPlaintextMerchantOrder());

                // On a failed response or missing data, the feature flag is forced to false and
                // the settings are set to an empty map.
                if (!apiResponse.Success || apiResponse.Data == null)
                {
                    // Safe default: false
                    FeatureActions.SetAllowDonHangTaiQuan(false);
                    GlobalCurrentUserActions.UpdateAppSettings(new Dictionary<string, string>());
                    return;
                }

                var jsonObject = apiResponse.Data;
                Dictionary<string, string> decryptedApiSettings = new Dictionary<string, string>();
                foreach (var pair in jsonObject)
                {
                    try
                    {
                        string decryptedValue = Helper.Decrypt(pair.Value, Helper.KEY_ENCRYPTING_APP_SETTINGS);
                        decryptedApiSettings[pair.Key] = decryptedValue;
                    }
                    catch
                    {
                        // A value that fails to decrypt keeps its key with an empty string, so one
                        // bad entry does not discard the rest: {a: good, b: bad} becomes {a:
                        // decrypted text, b: ""}.
                        decryptedApiSettings[pair.Key] = "";
                    }
                }

                // Update global state
                FeatureActions.SetAllowDonHangTaiQuan(Helper.IsShowRestoStoreSettings(decryptedApiSettings));
                GlobalCurrentUserActions.UpdateAppSettings(decryptedApiSettings);
            }
            catch (Exception)
            {
                // Any exception, from the request or from the state updates above, falls back to
                // the same state as a failed response.
                FeatureActions.SetAllowDonHangTaiQuan(false);
                GlobalCurrentUserActions.UpdateAppSettings(new Dictionary<string, string>());
            }
        }

        /// <summary>
        /// Returns null on an unsuccessful response, missing data or any exception. Unlike
        /// VerifyTokenAsync, it changes no global state and no saved config.
        /// </summary>
        public static async Task<AuthenticationResponse?> GetCurrentUserWithTokenAsync(string token, AuthenticationRequest body)
        {
            try
            {
                string url = AppConfig.ServerC2BaseUrl + "/api/v1/current_user_v2";
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                var apiResponse = await ApiClient.PostAsync<AuthenticationRequest, AuthenticationResponse>(url, body, headers);

                if (!apiResponse.Success || apiResponse.Data == null)
                {
                    return null;
                }

                // The caller's token is copied onto the result, so the returned object carries the
                // token it was checked with.
                apiResponse.Data.accessToken = token;
                return apiResponse.Data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task<bool> VerifyTokenAsync(string token)
        {
            string getCurrentUserUrl = AppConfig.ServerC2BaseUrl + "/api/v1/current_user_v2";

            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", $"Bearer {token}" }
            };

            var body = new AuthenticationRequest
            {
                deviceId = Helper.GetDeviceId()
            };

            var apiResponse = await ApiClient.PostAsync<AuthenticationRequest, AuthenticationResponse>(getCurrentUserUrl, body, headers);

            // Any unsuccessful response logs the user out locally: the current user is cleared;
            // the saved login flags, token, email, phone and entered password are blanked; and the
            // config is saved.
            if (!apiResponse.Success || apiResponse.Data == null)
            {
                // Log out locally
                GlobalCurrentUserActions.UpdateCurrentUser(null);
                ConfigService.Config.User.LoggedIn = false;
                ConfigService.Config.User.Checked = false;
                ConfigService.Config.User.UserAccessToken = "";
                ConfigService.Config.User.UserEmail = "";
                ConfigService.Config.User.UserPhone = "";
                ConfigService.Config.Entered.EnteredPassword = "";
                ConfigService.Save();
                return false;
            }

            // Both flags are compared with true, so a missing value counts as false; approval is
            // required only when the merchant role is on and the device needs approval.
            if (apiResponse.Data.isTurnOnMerchantRole == true && apiResponse.Data.deviceNeedApproval == true)
            {
                GlobalCurrentUserActions.UpdateRequiresAuthorization(true);
            }
            else
            {
                GlobalCurrentUserActions.UpdateRequiresAuthorization(false);
            }

            // The token is set on the response before it is published and copied into the config,
            // so both hold the token just verified.
            apiResponse.Data.accessToken = token;
            GlobalCurrentUserActions.UpdateCurrentUser(apiResponse.Data);
            ConfigService.Config.User.LoggedIn = true;
            ConfigService.Config.User.Checked = true;
            ConfigService.Config.User.UserAccessToken = apiResponse.Data.accessToken;
            ConfigService.Config.User.UserEmail = apiResponse.Data.email;
            ConfigService.Config.User.UserPhone = apiResponse.Data.phone;
            ConfigService.Save();

            return true;
        }

        public static async Task<ApiResponse<AuthenticationResponse>> LoginApi(AuthenticationRequest body)
        {
            try
            {
                string url = AppConfig.ServerC2BaseUrl + "/auth/v1/login";
                var apiResponse = await ApiClient.PostAsync<AuthenticationRequest, AuthenticationResponse>(url, body);
                
                // If API returned an error, return it as-is
                if (!apiResponse.Success)
                {
                    // An error response is passed back unchanged, keeping its own status and
                    // details.
                    return apiResponse;
                }

                // API returned success but data is null
                if (apiResponse.Data == null)
                {
                    // A success without data becomes a failure carrying the original status code,
                    // so Success from this method means Data is present.
                    return ApiResponse<AuthenticationResponse>.Fail("Empty response data", apiResponse.StatusCode);
                }

                // Success - return the API response directly
                return apiResponse;
            }
            catch (Exception ex)
            {
                // Exceptions are reported with status 0 and a message prefixed with "Exception: ".
                return ApiResponse<AuthenticationResponse>.Fail("Exception: " + ex.Message, 0);
            }
        }

        public static async Task<bool> LogoutApi(DeviceToken body)
        {
            try
            {
                // The token comes from shared user state. With no logged-in user, the method
                // returns false without calling the server.
                string? token = Ralvelia.State.GlobalCurrentUserState.Instance.User?.JwtToken;
                if (string.IsNullOrEmpty(token))
                {
                    return false;
                }

                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };
                
                var apiResponse = await ApiClient.PostAsync<DeviceToken, bool>(AppConfig.ServerC2BaseUrl + "/api/partner/v2/sign_out", body, headers);
                
                if (!apiResponse.Success)
                {
                    return false;
                }
                
                // On success the result is the boolean the server sent, so a successful call can
                // still yield false.
                return apiResponse.Data;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
