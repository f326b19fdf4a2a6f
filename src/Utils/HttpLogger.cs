using System.Collections.ObjectModel;
using Ralvelia.Models;

namespace Ralvelia.Services
{
    /// <summary>
    /// Keeps the latest HTTP exchanges made through LoggingHttpClient for the debug log window.
    /// Entries are added on the synchronization context the logger was first used on (the UI
    /// thread in the app), so the window can bind to Logs directly.
    /// </summary>
    public class HttpLogger
    {
        private const int MaxEntries = 500;

        public static HttpLogger Instance { get; } = new HttpLogger();

        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        public ObservableCollection<HttpLogEntry> Logs { get; } = new();

        public void LogResponse(string method, string url, int statusCode, string responseBody, TimeSpan duration,
            string? requestBody, Dictionary<string, string>? headers)
        {
            Add(new HttpLogEntry
            {
                Timestamp = DateTime.Now,
                Method = method,
                Url = url,
                RequestBody = requestBody ?? "",
                RequestHeaders = headers,
                ResponseBody = responseBody ?? "",
                StatusCode = statusCode,
                IsSuccess = statusCode >= 200 && statusCode <= 299,
                Duration = duration
            });
        }

        public void LogError(string method, string url, string errorMessage, TimeSpan duration,
            string? requestBody, Dictionary<string, string>? headers)
        {
            Add(new HttpLogEntry
            {
                Timestamp = DateTime.Now,
                Method = method,
                Url = url,
                RequestBody = requestBody ?? "",
                RequestHeaders = headers,
                IsSuccess = false,
                Duration = duration,
                ErrorMessage = errorMessage ?? ""
            });
        }

        public void Clear() => Run(() => Logs.Clear());

        private void Add(HttpLogEntry entry) => Run(() =>
        {
            Logs.Add(entry);
            while (Logs.Count > MaxEntries)
                Logs.RemoveAt(0);
        });

        private void Run(Action action)
        {
            if (_context == null || SynchronizationContext.Current == _context)
            {
                lock (Logs) action();
                return;
            }
            _context.Post(_ => action(), null);
        }
    }
}
