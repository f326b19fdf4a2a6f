/*
 * Holds application-wide settings as public, non-readonly static fields that any code can reassign
 * at runtime: three service base addresses and the receipt and label printer dimensions. Each
 * printer setting has a default value and a smaller variant.
 */
using System.Windows;

namespace Ralvelia.Config
{
    public static class AppConfig
    {
        public static string ServerC2BaseUrl = "https://api-c2.store.example";
        public static string ServerBaseUrl = "https://api.store.example";
        public static string FirebaseDatabaseUrl = "https://realtime-db.store.example";

        //printer
        public static int default_printer_width = 80;

        /// <summary>
        /// Pairs with default_printer_width (80 against 58). The matching characters per line are
        /// 48 and 32, or 40 and 26 for the xprinter variants.
        /// </summary>
        public static int smaller_printer_width = 58;

        /// <summary>
        /// The label size is 50 by 30, with a top offset of 6 and no left offset.
        /// </summary>
        public static int default_printer_label_width = 50;

        public static int default_printer_label_height = 30;

        public static int default_printer_label_space_left = 0;

        public static int default_printer_label_space_top = 6;

        public static int default_printer_numberchars = 48;

        public static int smaller_printer_numberchars = 32;

        public static int default_xprinter_numberchars = 40;

        public static int smaller_xprinter_numberchars = 26;

        /// <summary>
        /// Kết nối trực tiếp cổng USB.
        /// </summary>
        public static string usb_printer_type = "USB";
    }
}
