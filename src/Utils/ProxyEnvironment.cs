using System;

namespace Ralvelia.Utils;

/// <summary>
/// Xóa các biến môi trường proxy (HTTP_PROXY, HTTPS_PROXY, ALL_PROXY) trên tiến trình app,
/// không cấu hình lại trình duyệt.
/// </summary>
public static class ProxyEnvironment
{
    private static readonly string[] ProxyVariableNames =
    {
        "HTTP_PROXY",
        "HTTPS_PROXY",
        "ALL_PROXY"
    };

    public static void IgnoreEnvironmentProxy()
    {
        foreach (var name in ProxyVariableNames)
        {
            try
            {
                // Unset or empty variables are skipped, so only variables that hold a value are
                // cleared.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                {
                    continue;
                }

                // Clears the variable for this process only; the user and machine environment are
                // unchanged.
                Environment.SetEnvironmentVariable(name, null);
            }
            catch (Exception)
            {
                // Proxy chỉ ảnh hưởng khả năng tải bằng mạng, không được làm
                // hỏng khả năng mở ứng dụng.
            }
        }
    }
}
