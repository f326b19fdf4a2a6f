/*
 * Calls the attendance server's employee endpoints for listing staff, passcode checks, check-in
 * and check-out, corrections, leave requests, schedules and shifts, and a photo upload. Each
 * request first needs a non-empty token from the auth service. Without a token, or when anything
 * throws, a method returns its failure value (null, false, an empty list or a failure tuple)
 * instead of raising. Most calls go through ApiClient with a header dictionary built by
 * GetHeadersAsync. The photo upload instead resizes the image with WPF imaging and posts multipart
 * form data on its own HttpClient. Schedule and shift reads accept either a bare JSON array or an
 * object that wraps the array in data.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Media.Imaging;
using Ralvelia.Config;
using Ralvelia.Models.Attendance;

namespace Ralvelia.Services;

public class AttendanceService : IAttendanceService
{
    private readonly IAuthService _authService;
    private readonly string _baseUrl;
    /// <summary>
    /// Target pixel width for uploaded check-in photos; the height follows from the same scale
    /// factor, so the aspect ratio is kept.
    /// </summary>
    private const int CheckinImageWidth = 500;

    public AttendanceService(IAuthService authService)
    {
        _authService = authService;
        // Trailing slashes are trimmed because every path below is appended starting with '/',
        // which would otherwise produce '//'.
        _baseUrl = AppConfig.ServerC2BaseUrl.TrimEnd('/');
    }

    public async Task<ActiveEmployeePage?> GetActiveEmployeesAsync(int page, int pageSize = 20)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            var url = $"{_baseUrl}/employee/v1/active_employees?page={page}&size={pageSize}";
            var result = await ApiClient.GetAsync<ActiveEmployeePage>(url, headers);
            if (result.Success && result.Data is not null)
                return result.Data;
            // The list retry happens when the server answered 2xx but the body was not a page
            // object; a failed HTTP call returns null without a second request.
            if (result.StatusCode is >= 200 and <= 299)
            {
                var listResult = await ApiClient.GetAsync<List<ActiveEmployeeDto>>(url, headers);
                // The bare list is wrapped as a single page, whatever page and size were asked
                // for. For example, 35 employees give Content of 35 items, TotalElements 35 and
                // TotalPages 1.
                if (listResult.Success && listResult.Data is not null)
                    return new ActiveEmployeePage
                    {
                        Content = listResult.Data,
                        TotalElements = listResult.Data.Count,
                        TotalPages = 1
                    };
            }
            return null;
        }
        catch (Exception) { return null; }
    }

    public async Task<bool> VerifyPasscodeAsync(VerifyPasscodeDto dto)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return false;
            var result = await ApiClient.PostAsync<VerifyPasscodeDto, bool>(
                $"{_baseUrl}/employee/v1/verify_passcode", dto, headers);
            // Both the call and the returned boolean must be true; a successful call whose body is
            // false yields false, the same as a failed call.
            return result.Success && result.Data;
        }
        catch (Exception) { return false; }
    }

    public async Task<EmployeeDetailDto?> GetEmployeeDetailAsync(int employeeId)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            var result = await ApiClient.GetAsync<EmployeeDetailDto>(
                $"{_baseUrl}/employee/v1/detail/{employeeId}", headers);
            return result.Success ? result.Data : null;
        }
        catch (Exception) { return null; }
    }

    public async Task<AttendanceHistoryResponse?> GetAttendanceHistoryAsync(int employeeId, DateTime selectedDate)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            // Only year, month and day go into the query; the time of day in selectedDate is
            // dropped.
            var dateStr = selectedDate.ToString("yyyy-MM-dd");
            var url = $"{_baseUrl}/employee/v1/attendance_history?employeeId={employeeId}&selectedDate={dateStr}";
            var result = await ApiClient.GetAsync<AttendanceHistoryResponse>(url, headers);
            return result.Success ? result.Data : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Check-in and check-out share one request shape and differ only in the endpoint segment
    /// appended after /employee/v1/.
    /// </summary>
    public Task<(bool Success, int StatusCode)> CheckInAsync(CheckInDto dto) =>
        PostCheckAsync("check_in", dto);

    public Task<(bool Success, int StatusCode)> CheckOutAsync(CheckInDto dto) =>
        PostCheckAsync("check_out", dto);

    private async Task<(bool Success, int StatusCode)> PostCheckAsync(string endpoint, CheckInDto dto)
    {
        try
        {
            var headers = await GetHeadersAsync();
            // Status 0 marks a request that was never sent or that threw, which keeps it apart
            // from any status the server could return.
            if (headers is null) return (false, 0);
            // Any 2xx status makes the first tuple item true, whatever result.Success holds.
            var result = await ApiClient.PostAsync<CheckInDto, object>(
                $"{_baseUrl}/employee/v1/{endpoint}", dto, headers);
            // Cả 200 và 201 đều là thành công
            return (result.Success || result.StatusCode is >= 200 and <= 299, result.StatusCode);
        }
        catch (Exception) { return (false, 0); }
    }

    public async Task<bool> SubmitAttendanceCorrectionAsync(AttendanceCorrectionRequestDto dto)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return false;
            var result = await ApiClient.PostAsync<AttendanceCorrectionRequestDto, object>(
                $"{_baseUrl}/employee/v1/attendance_correction", dto, headers);
            return result.Success;
        }
        catch (Exception) { return false; }
    }

    public async Task<AttendanceCorrectionHistoryResponse?> GetAttendanceCorrectionsAsync(
        object employeeId, string status, int page, int limit = 20)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            // employeeId is an object, so its ToString form is what appears in the query; status
            // and the paging values are inserted as given.
            var url = $"{_baseUrl}/employee/v1/attendance_corrections?employeeId={employeeId}&status={status}&page={page}&limit={limit}";
            var result = await ApiClient.GetAsync<AttendanceCorrectionHistoryResponse>(url, headers);
            return result.Success ? result.Data : null;
        }
        catch (Exception) { return null; }
    }

    public async Task<(bool Success, int StatusCode, string? RawErrorJson)> SubmitLeaveRequestAsync(SubmitLeaveRequestDto dto)
    {
        try
        {
            var headers = await GetHeadersAsync();
            // The third item is plain text here and on exceptions, but on HTTP failures it is the
            // raw response body, so callers may receive either JSON or a message.
            if (headers is null) return (false, 0, "Không thể xác thực");
            var result = await ApiClient.PostAsync<SubmitLeaveRequestDto, object>(
                $"{_baseUrl}/employee/v1/submit_leave_request", dto, headers);
            if (result.Success)
                return (true, result.StatusCode, null);
            return (false, result.StatusCode, result.RawErrorJson);
        }
        catch (Exception ex) { return (false, 0, ex.Message); }
    }

    /// <summary>
    /// Rescales the first frame so its width becomes the given width, then re-encodes it as JPEG at
    /// the given quality. A 1000-pixel-wide photo scales by 0.5 and a 250-pixel one by 2.0. A zero
    /// width, or any decode or encode error, returns the original bytes unchanged.
    /// </summary>
    private static byte[] ResizeJpeg(byte[] source, int width, int quality)
    {
        try
        {
            using var ms = new MemoryStream(source);
            var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            if (frame.PixelWidth <= 0) return source;
            var scale = (double)width / frame.PixelWidth;
            var transform = new System.Windows.Media.ScaleTransform(scale, scale);
            var transformed = new TransformedBitmap(frame, transform);
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(transformed));
            using var outMs = new MemoryStream();
            encoder.Save(outMs);
            return outMs.ToArray();
        }
        catch (Exception) { return source; }
    }

    public async Task<string?> UploadCheckinImageAsync(byte[] imageBytes, int employeeId)
    {
        try
        {
            var token = await _authService.GetTokenAsync();
            if (string.IsNullOrEmpty(token)) return null;

            var url = _baseUrl + "/employee/v1/upload";
            // The millisecond Unix timestamp keeps file names from repeated check-ins by the same
            // employee apart.
            var fileName = $"checkin_{employeeId}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.jpg";

            // 80 is the quality level passed to the JPEG encoder, on its 1 to 100 scale.
            var resizedBytes = ResizeJpeg(imageBytes, CheckinImageWidth, 80);

            using var content = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(resizedBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            content.Add(fileContent, "file", fileName);

            // Unlike the other calls, this one builds its own HttpClient and bearer header instead
            // of going through ApiClient and GetHeadersAsync.
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            var response = await client.PostAsync(url, content);
            if (response.IsSuccessStatusCode)
                return (await response.Content.ReadAsStringAsync())?.Trim('"') ?? "";
            return null;
        }
        catch (Exception) { return null; }
    }

    public async Task<LeaveRequestHistoryResponse?> GetLeaveRequestsAsync(object employeeId, int page, int limit = 20)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            var url = $"{_baseUrl}/employee/v1/leave_requests?employeeId={employeeId}&page={page}&limit={limit}";
            var result = await ApiClient.GetAsync<LeaveRequestHistoryResponse>(url, headers);
            return result.Success ? result.Data : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Lets JSON field names bind to DTO properties in UnwrapList regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions ScheduleJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task<List<EmployeeScheduleDto>?> GetEmployeeSchedulesAsync(int employeeId, int month, int year)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return null;
            var url = $"{_baseUrl}/employee/v1/employee-schedule?employeeId={employeeId}&month={month}&year={year}";
            // The body is read as a raw JsonElement so UnwrapList can accept either response
            // shape.
            var result = await ApiClient.GetAsync<JsonElement>(url, headers);
            return result.Success ? UnwrapList<EmployeeScheduleDto>(result.Data) : null;
        }
        catch (Exception) { return null; }
    }

    public async Task<List<EmployeeShiftDto>> GetEmployeeShiftsAsync(int employeeId)
    {
        try
        {
            var headers = await GetHeadersAsync();
            // Unlike the schedule read, failures here give an empty list, so callers cannot tell a
            // failed call from an employee with no shifts.
            if (headers is null) return new List<EmployeeShiftDto>();
            var url = $"{_baseUrl}/employee/v1/employee-shifts?employeeId={employeeId}";
            var result = await ApiClient.GetAsync<JsonElement>(url, headers);
            return result.Success ? UnwrapList<EmployeeShiftDto>(result.Data) : new List<EmployeeShiftDto>();
        }
        catch (Exception) { return new List<EmployeeShiftDto>(); }
    }

    public async Task<(bool Success, string? Error)> SaveEmployeeScheduleAsync(SaveEmployeeScheduleDto dto)
    {
        try
        {
            var headers = await GetHeadersAsync();
            // A missing token and an exception both give (false, null), the same as a failed save
            // whose body has no message.
            if (headers is null) return (false, null);
            var url = $"{_baseUrl}/employee/v1/save-schedule?employeeId={dto.EmployeeId}";
            var result = await ApiClient.PostAsync<SaveEmployeeScheduleDto, object>(url, dto, headers);
            // Success is judged by status alone; on failure, the server's message field, if there
            // is one, becomes the error text.
            return IsSuccessStatus(result.StatusCode) ? (true, null) : (false, ExtractMessage(result.RawErrorJson));
        }
        catch (Exception) { return (false, null); }
    }

    public async Task<bool> DeleteEmployeeScheduleAsync(long scheduleId, int employeeId)
    {
        try
        {
            var headers = await GetHeadersAsync();
            if (headers is null) return false;
            var url = $"{_baseUrl}/employee/v1/delete-schedule/{scheduleId}?employeeId={employeeId}";
            var result = await ApiClient.DeleteAsync<object>(url, headers);
            // Any 2xx status counts, including 204 with no body, whatever ApiClient reports in
            // Success.
            return IsSuccessStatus(result.StatusCode);
        }
        catch (Exception) { return false; }
    }

    private static bool IsSuccessStatus(int statusCode) =>
        statusCode is >= 200 and <= 299;

    /// <summary>
    /// Accepts a top-level array, or an object whose data property is an array. For example,
    /// {"data":[...]} unwraps to its array, while {"items":[...]} or a plain string gives an empty
    /// list. A null deserialization result also becomes an empty list.
    /// </summary>
    private static List<T> UnwrapList<T>(JsonElement payload)
    {
        JsonElement arrayElement;
        if (payload.ValueKind == JsonValueKind.Array)
        {
            arrayElement = payload;
        }
        else if (payload.ValueKind == JsonValueKind.Object
                 && payload.TryGetProperty("data", out var inner)
                 && inner.ValueKind == JsonValueKind.Array)
        {
            arrayElement = inner;
        }
        else
        {
            return new List<T>();
        }

        return arrayElement.Deserialize<List<T>>(ScheduleJsonOptions) ?? new List<T>();
    }

    /// <summary>
    /// Pulls the string message property from an error body, so {"message":"Overlap"} gives
    /// Overlap. Blank input, invalid JSON, a non-object root or a non-string message all give null.
    /// </summary>
    private static string? ExtractMessage(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("message", out var msg) &&
                msg.ValueKind == JsonValueKind.String)
            {
                return msg.GetString();
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Returns null when the token is null or empty; each caller treats that as not authenticated
    /// and returns without sending anything.
    /// </summary>
    private async Task<Dictionary<string, string>?> GetHeadersAsync()
    {
        var token = await _authService.GetTokenAsync();
        if (string.IsNullOrEmpty(token)) return null;
        return new Dictionary<string, string> { { "Authorization", "Bearer " + token } };
    }
}
