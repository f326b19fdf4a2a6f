/*
 * Keeps a per-machine order sort choice as one small text file per storage key in the app cache
 * folder. Set and Get both pass the value through MerchantOrderSortType.IsValid, so a caller only
 * ever reads back a valid value or null.
 */
using System;
using System.IO;
using Ralvelia.Models;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Lưu luật sắp xếp đơn trên chính máy chạy app, không dùng shared policy.
    /// </summary>
    public static class KitchenOrderSortStorage
    {
        public const string KEY_DON_BEP = "kitchen_order_sort_type_don_bep";
        public const string KEY_EXTERNAL_VIEWER = "kitchen_order_sort_type_external_viewer";

        /// <summary>
        /// Creates the cache folder on demand, so Get or Set works even if nothing has created it
        /// yet.
        /// </summary>
        private static string GetFilePath(string storageKey)
        {
            var folder = AppEnvironment.CacheFolder;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return Path.Combine(folder, $"{storageKey}.txt");
        }

        public static string? Get(string storageKey)
        {
            try
            {
                var path = GetFilePath(storageKey);
                if (!File.Exists(path)) return null;

                var value = File.ReadAllText(path).Trim();
                // A hand-edited or outdated file counts as unset rather than being returned.
                return MerchantOrderSortType.IsValid(value) ? value : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Set(string storageKey, string value)
        {
            try
            {
                var path = GetFilePath(storageKey);
                if (MerchantOrderSortType.IsValid(value))
                {
                    File.WriteAllText(path, value);
                    return;
                }

                // An invalid value clears the stored choice, so a later Get returns null.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (Exception)
            {
                // Sort setting không nên chặn thao tác màn hình đơn bếp.
            }
        }
    }
}
