using Velopack;
using Velopack.Sources;
using System;
using System.Threading.Tasks;

namespace Ralvelia.Services
{
    public class UpdateAppService
    {
        private readonly UpdateManager _updateManager;

        public UpdateAppService()
        {
            // Cấu hình nguồn tải bản cập nhật trực tiếp từ S3 HTTP
            _updateManager = new UpdateManager(GetUpdateSource());
        }

        private static IUpdateSource GetUpdateSource()
        {
            // Trỏ đến thư mục gốc chứa releases trên S3
            // Đảm bảo URL tận cùng có dấu gạch chéo
            return new SimpleWebSource("https://release-feed.example/");
        }

        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                // Returns null when not running from a Velopack install, for example during a
                // development run, so no update is offered there.
                if (!_updateManager.IsInstalled)
                    return null;

                return await _updateManager.CheckForUpdatesAsync();
            }
            catch (Exception)
            {
                // Network or feed errors read the same as "no update".
                return null;
            }
        }

        /// <summary>
        /// Exceptions are not caught here; the caller must handle download failures.
        /// </summary>
        public async Task DownloadAndApplyAsync(UpdateInfo update, Action<int> onProgress)
        {
            await _updateManager.DownloadUpdatesAsync(update, onProgress);
            // This call restarts the process, so nothing after it in the caller should be expected
            // to run.
            _updateManager.ApplyUpdatesAndRestart(update);
        }
    }
}
