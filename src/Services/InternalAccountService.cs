/*
 * Sends the internal-account sign-up and email-verification requests to the C2 server and turns
 * every outcome into a small result object with a success flag and an error enum, so callers never
 * see an exception. Both public methods clean their text inputs and post to a fixed path. That
 * path ends with a segment from Helper.GetEncryptedPlaintextMerchantOrder, and the request carries
 * the caller's token as a Bearer Authorization header. Sign-up looks for duplicate markers in a
 * string body, while verification requires a true boolean body. Any exception becomes Unknown.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services;

/// <summary>
/// Gọi API IT team: đăng ký tài khoản nội bộ và xác thực email (token phiên đăng nhập).
/// </summary>
public static class InternalAccountService
{
    private const string INTERNAL_ACCOUNT_SIGNUP_PATH =
        "/merchant_internal_account/v1/internal_account/signup";
    private const string INTERNAL_ACCOUNT_VERIFY_EMAIL_PATH =
        "/merchant_internal_account/v1/internal_account/verify_email";

    /// <summary>
    /// Both markers are matched as substrings of a response body, on a 200 reply and on a 400
    /// reply. The email marker is checked first, so a body that holds both markers maps to
    /// DuplicatedEmail.
    /// </summary>
    private const string RESULT_DUPLICATED_EMAIL = "DUPLICATED_EMAIL";
    private const string RESULT_DUPLICATED_USER_NAME = "DUPLICATED_USER_NAME";

    private static Dictionary<string, string> BuildAuthHeaders(string token) =>
        new() { ["Authorization"] = "Bearer " + token };

    /// <summary>
    /// A status code of 0 is the only value read as lost connectivity.
    /// </summary>
    private static bool IsNetworkLost(int statusCode) => statusCode == 0;

    /// <summary>
    /// Uses the typed body when it is a string, then the raw error JSON, then an empty string, so
    /// the Contains checks in MapSignUpError never receive null.
    /// </summary>
    private static string ReadBody<T>(ApiResponse<T> response) =>
        (response.Data as string) ?? response.RawErrorJson ?? string.Empty;

    /// <summary>
    /// Only handles replies that were not a successful 200. Duplicate markers count only with
    /// status 400, so a 409 whose body mentions DUPLICATED_EMAIL still yields Unknown.
    /// </summary>
    private static SignUpErrorCode MapSignUpError(int statusCode, string body)
    {
        if (IsNetworkLost(statusCode)) return SignUpErrorCode.NetworkLost;
        if (statusCode == 401) return SignUpErrorCode.Unauthorized;
        if (statusCode == 403) return SignUpErrorCode.FeatureNotEnabled;
        if (statusCode == 400)
        {
            if (body.Contains(RESULT_DUPLICATED_EMAIL)) return SignUpErrorCode.DuplicatedEmail;
            if (body.Contains(RESULT_DUPLICATED_USER_NAME)) return SignUpErrorCode.DuplicatedUserName;
        }

        return SignUpErrorCode.Unknown;
    }

    public static async Task<SignUpResult> SignUpInternalAccountAsync(
        string username,
        string email,
        string password,
        string name,
        string token)
    {
        // Username, email and name are trimmed, but the password is sent as given; a null password
        // only becomes an empty string.
        var request = new SignUpDto
        {
            username = (username ?? string.Empty).Trim(),
            email = (email ?? string.Empty).Trim(),
            password = password ?? string.Empty,
            name = (name ?? string.Empty).Trim()
        };

        try
        {
            var response = await ApiClient.PostAsync<SignUpDto, string>(
                AppConfig.ServerC2BaseUrl + INTERNAL_ACCOUNT_SIGNUP_PATH + "/" + Helper.GetEncryptedPlaintextMerchantOrder(),
                request,
                BuildAuthHeaders(token));

            // A 200 reply can still report a duplicate in its body, so success needs both the
            // status and the absence of either marker.
            if (response.Success && response.StatusCode == 200)
            {
                var body = response.Data ?? string.Empty;
                if (body.Contains(RESULT_DUPLICATED_EMAIL))
                    return SignUpResult.Fail(SignUpErrorCode.DuplicatedEmail);
                if (body.Contains(RESULT_DUPLICATED_USER_NAME))
                    return SignUpResult.Fail(SignUpErrorCode.DuplicatedUserName);
                return SignUpResult.Ok();
            }

            return SignUpResult.Fail(MapSignUpError(response.StatusCode, ReadBody(response)));
        }
        catch (Exception)
        {
            return SignUpResult.Fail(SignUpErrorCode.Unknown);
        }
    }

    public static async Task<VerifyResult> VerifyInternalAccountEmailAsync(
        string email,
        string emailVerifyCode,
        string token)
    {
        // Both fields are trimmed, and null becomes an empty string.
        var request = new VerifyEmailDto
        {
            email = (email ?? string.Empty).Trim(),
            emailVerifyCode = (emailVerifyCode ?? string.Empty).Trim()
        };

        try
        {
            var response = await ApiClient.PostAsync<VerifyEmailDto, bool>(
                AppConfig.ServerC2BaseUrl + INTERNAL_ACCOUNT_VERIFY_EMAIL_PATH + "/" + Helper.GetEncryptedPlaintextMerchantOrder(),
                request,
                BuildAuthHeaders(token));

            // Has nghiem: chi Data=true moi la thanhh cong
            if (response.Success && response.StatusCode == 200 && response.Data)
                return VerifyResult.Ok();

            if (IsNetworkLost(response.StatusCode))
                return VerifyResult.Fail(VerifyErrorCode.NetworkLost);
            if (response.StatusCode == 401)
                return VerifyResult.Fail(VerifyErrorCode.Unauthorized);
            if (response.StatusCode == 403)
                return VerifyResult.Fail(VerifyErrorCode.FeatureNotEnabled);
            // All three statuses count as a bad or expired code rather than a server fault, so a
            // 500 reaches the caller as InvalidOrExpiredCode.
            if (response.StatusCode is 400 or 404 or 500)
                return VerifyResult.Fail(VerifyErrorCode.InvalidOrExpiredCode);

            // HTTP 200 nhung Data=false: chuoi rong, JSON khac shape, hoac sai/het han ma
            if (response.StatusCode == 200)
                return VerifyResult.Fail(VerifyErrorCode.InvalidOrExpiredCode);

            // Covers any other status, for example 502 or 409.
            return VerifyResult.Fail(VerifyErrorCode.Unknown);
        }
        catch (Exception)
        {
            return VerifyResult.Fail(VerifyErrorCode.Unknown);
        }
    }

    /// <summary>
    /// Ok() leaves ErrorCode at the enum's first member, DuplicatedEmail, so ErrorCode only means
    /// something when Success is false.
    /// </summary>
    public class SignUpResult
    {
        public bool Success { get; init; }
        public SignUpErrorCode ErrorCode { get; init; }
        public static SignUpResult Ok() => new() { Success = true };
        public static SignUpResult Fail(SignUpErrorCode code) => new() { Success = false, ErrorCode = code };
    }

    /// <summary>
    /// Ok() leaves ErrorCode at FeatureNotEnabled, the first member, so read ErrorCode only after
    /// checking that Success is false.
    /// </summary>
    public class VerifyResult
    {
        public bool Success { get; init; }
        public VerifyErrorCode ErrorCode { get; init; }
        public static VerifyResult Ok() => new() { Success = true };
        public static VerifyResult Fail(VerifyErrorCode code) => new() { Success = false, ErrorCode = code };
    }

    public enum SignUpErrorCode
    {
        DuplicatedEmail,
        /// <summary>Trung ten dang nhap (Username) duoi internal layer.</summary>
        DuplicatedUserName,
        FeatureNotEnabled,
        Unauthorized,
        NetworkLost,
        Unknown
    }

    public enum VerifyErrorCode
    {
        FeatureNotEnabled,
        Unauthorized,
        InvalidOrExpiredCode,
        NetworkLost,
        Unknown
    }
}
