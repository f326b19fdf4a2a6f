using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Ralvelia.Models
{
    /// <summary>
    /// Tự tải lại danh sách đơn theo chu kỳ trên dispatcher WPF. Một lượt tải chưa xong thì lượt
    /// đến hạn kế tiếp bị bỏ qua, nên không có hai lượt chạy chồng nhau.
    /// </summary>
    public sealed class RestoOrderAutoReloader
    {
        private readonly Func<Task> _reloadAsync;
        private readonly DispatcherTimer _timer;
        private bool _isReloading;

        public RestoOrderAutoReloader(Func<Task> reloadAsync, TimeSpan interval, Dispatcher dispatcher)
        {
            _reloadAsync = reloadAsync;
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = interval };
            _timer.Tick += OnTick;
        }

        /// <summary>Tài khoản mà lượt chạy hiện tại thuộc về.</summary>
        public int UserId { get; private set; }

        public bool IsRunning => _timer.IsEnabled;

        /// <summary>
        /// (Re)starts polling for the given user; the first reload comes one interval later. A user
        /// id of 0 or less (logged out) stops polling instead.
        /// </summary>
        public void Start(int userId)
        {
            _timer.Stop();
            UserId = userId;
            if (userId <= 0)
                return;
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        private async void OnTick(object? sender, EventArgs e)
        {
            if (_isReloading)
                return;
            _isReloading = true;
            try
            {
                await _reloadAsync();
            }
            catch (Exception)
            {
                // Lỗi một lượt tải không dừng chu kỳ; lượt sau sẽ thử lại.
            }
            finally
            {
                _isReloading = false;
            }
        }
    }
}
