using System;

namespace Ralvelia;

/// <summary>
/// Ghi nhớ thao tác ca (mở/đóng ca) vừa làm trên chính máy này, để sự kiện Firebase
/// "resto_shift/{userId}" do thao tác đó sinh ra không bị xử lý lại như thao tác từ máy khác.
/// Mark trước khi gọi API, Clear khi API thất bại; ShouldIgnore bỏ qua đúng một lần phản hồi
/// cùng action trong thời hạn <see cref="Window"/>.
/// </summary>
public static class RestoShiftLocalActionGuard
{
    /// <summary>Thời gian tối đa chờ phản hồi Firebase của thao tác vừa làm.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);

    private static readonly object Sync = new();
    private static string? _action;
    private static DateTime _markedAtUtc;

    public static void Mark(string action)
    {
        lock (Sync)
        {
            _action = action;
            _markedAtUtc = DateTime.UtcNow;
        }
    }

    public static void Clear()
    {
        lock (Sync)
            _action = null;
    }

    /// <summary>
    /// True khi action trùng thao tác vừa Mark và còn trong thời hạn; dấu được xoá ngay để sự kiện
    /// sau đó (từ máy khác) vẫn được xử lý.
    /// </summary>
    public static bool ShouldIgnore(string? action)
    {
        lock (Sync)
        {
            if (_action is null || action is null)
                return false;
            if (DateTime.UtcNow - _markedAtUtc > Window)
            {
                _action = null;
                return false;
            }
            if (!string.Equals(_action, action, StringComparison.Ordinal))
                return false;
            _action = null;
            return true;
        }
    }
}
