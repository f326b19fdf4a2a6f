/*
 * Classifies receipt and label printer types, decides per order and per user which printing
 * features apply, and prepares text for bills and labels. Type checks come in two forms: one
 * compares a nullable PrinterType directly, and the other compares the ToString of any object with
 * enum member names, so a string such as "USB_XPRINTER" matches as well as the enum value. Feature
 * switches read PrinterSetting fields first and fall back to app-setting keys whose value is "All"
 * or a comma-separated list of emails, matched against the user object's Email read by reflection.
 * Label header and footer builders combine these settings with Helper formatting, and connection
 * failures are shown in a WPF warning box whose reason and remedy follow the printer kind. The
 * only shared state is an accent lookup table built once and then only read.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Ralvelia.Utils
{
    public static class HelperForPrinter
    {
        /// <summary>
        /// Built once when the class is first used, then only read by RemoveVietnameseAccents.
        /// </summary>
        private static readonly Dictionary<char, char> VietnameseAccentMap = BuildVietnameseAccentMap();

        /// <summary>
        /// A null type matches none of the three values, so the result is false.
        /// </summary>
        public static bool IsBluetoothPrinter(PrinterType? type)
        {
            if (type == PrinterType.BLUETOOH_PRINTER ||
                type == PrinterType.BLE_BIXOLON_ANATEK ||
                type == PrinterType.BLE_AIVALAB_ANATEK)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Reached from ShowErrorMessageByPrinterType through a dynamic argument; comparing
        /// ToString results lets enum values and their name strings both match, and null gives
        /// false.
        /// </summary>
        private static bool IsBluetoothPrinter(object printerType)
        {
            return printerType?.ToString() == PrinterType.BLUETOOH_PRINTER.ToString() ||
                    printerType?.ToString() == PrinterType.BLE_BIXOLON_ANATEK.ToString() ||
                    printerType?.ToString() == PrinterType.BLE_AIVALAB_ANATEK.ToString();
        }
        public static bool IsUsbXPrinter(PrinterType? type)
        {
            if (type == PrinterType.USB_XPRINTER)
            {
                return true;
            }

            return false;
        }
        public static bool IsSunmiPrinter(PrinterType? type)
        {
            if (type == PrinterType.POS_BUILT_IN_PRINTER)
            {
                return true;
            }

            return false;
        }

        public static bool IsIMinPrinter(PrinterType? type)
        {
            if (type == PrinterType.POS_IMIN_BUILT_IN_PRINTER)
            {
                return true;
            }

            return false;
        }

        public static bool IsLCPrinterPrinter(PrinterType? type)
        {
            if (type == PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True for any of the three built-in POS kinds checked by the methods above.
        /// </summary>
        public static bool IsBuiltInPrinter(PrinterType? type)
        {
            if (IsSunmiPrinter(type) || IsIMinPrinter(type) || IsLCPrinterPrinter(type))
            {
                return true;
            }

            return false;
        }

        public static bool IsNetworkPrinter(PrinterType? type)
        {
            if (type == PrinterType.EPSON_PRINTER ||
                type == PrinterType.BLUETOOH_EPSON ||
                type == PrinterType.A4_PRINTER)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The listed kinds return true; every other PrinterType returns false.
        /// </summary>
        public static bool NotSupportPrintForDesktopApp(PrinterType type)
        {
            return type switch
            {
                PrinterType.EPSON_PRINTER or PrinterType.BLUETOOH_EPSON or
                PrinterType.POS_BUILT_IN_PRINTER or
                PrinterType.A4_PRINTER or PrinterType.POS_IMIN_BUILT_IN_PRINTER or PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER => true,
                _ => false,
            };
        }

        /// <summary>
        /// The main setting wins first. Otherwise the additional settings are scanned and null
        /// entries are skipped. A null collection, or one with no entry set to true, gives false.
        /// </summary>
        public static bool ExistAllowOpenCashDrawer(PrinterSetting printerSetting, IEnumerable<AdditionPrinterSetting> additionPrinterSettings)
        {
            if (printerSetting?.allowOpenCashDrawer == true)
            {
                return true;
            }

            if (additionPrinterSettings == null)
            {
                return false;
            }

            foreach (var apSetting in additionPrinterSettings)
            {
                if (apSetting?.allowOpenCashDrawer == true)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool NotSupportLabelPrintForDesktopApp(PrinterLabelType type)
        {
            return type switch
            {
                PrinterLabelType.OTHER_PRINTER => true,
                _ => false
            };
        }
        /// <summary>
        /// Matches both the network and Bluetooth Epson kinds by enum name.
        /// </summary>
        public static bool IsEpson(object printerType)
        {
            return printerType?.ToString() == PrinterType.EPSON_PRINTER.ToString() ||
                    printerType?.ToString() == PrinterType.BLUETOOH_EPSON.ToString();
        }

        public static bool IsXprinterLabelType(object printerType)
        {
            return printerType?.ToString() == PrinterLabelType.BLUETOOTH_XPRINTER.ToString() ||
                    printerType?.ToString() == PrinterLabelType.ETHERNET_XPRINTER.ToString() ||
                    printerType?.ToString() == PrinterLabelType.USB_XPRINTER.ToString();
        }

        public static bool IsXprinterLabelBluetoothType(object printerType)
        {
            return printerType?.ToString() == PrinterLabelType.BLUETOOTH_XPRINTER.ToString();
        }

        public static bool IsXprinterLabelUSBType(object printerType)
        {
            return printerType?.ToString() == PrinterLabelType.USB_XPRINTER.ToString();
        }

        // built in
        public static bool IsSunmiPrinter(object printerType)
        {
            return printerType?.ToString() == PrinterType.POS_BUILT_IN_PRINTER.ToString();
        }

        public static bool IsIMinPrinter(object printerType)
        {
            return printerType?.ToString() == PrinterType.POS_IMIN_BUILT_IN_PRINTER.ToString();
        }

        public static bool IsLCPrinterPrinter(object printerType)
        {
            return printerType?.ToString() == PrinterType.POS_LCPRINTER_BUILT_IN_PRINTER.ToString();
        }

        public static bool IsXPrinterUSB(object printerType)
        {
            return printerType?.ToString() == PrinterType.USB_XPRINTER.ToString();
        }

        public static bool IsXPrinter(object printerType)
        {
            return printerType?.ToString() == PrinterType.USB_XPRINTER.ToString();
        }

        /// <summary>
        /// True for the USB XPrinter kind and for both Epson kinds.
        /// </summary>
        public static bool IsUsingXPrinterLib(object printerType)
        {
            return IsXPrinter(printerType) || IsEpson(printerType);
        }

        /// <summary>
        /// The argument is dynamic, so which IsBluetoothPrinter overload runs is chosen at run time
        /// from the value's actual type. The message text is fixed Vietnamese.
        /// </summary>
        public static void ShowErrorMessageByPrinterType(PrinterSetting printerSetting, dynamic printerType, bool isAdditionPrinter = false)
        {
            string title = "Phần mềm đang không thể kết nối tới:";
            string description, reason, approach;

            string printConfigInfo = isAdditionPrinter ? "Máy in đơn thêm" : "Máy in đơn";
            reason = "";
            approach = "";
            // Bluetooth is checked first, then USB XPrinter. Any other kind, including null, falls
            // through to the network and Wi-Fi reason.
            if (IsBluetoothPrinter(printerType))
            {
                reason = "Do không tìm thấy mã máy in bluetooth";
                approach = "Kết nối lại bluetooth với máy in, tìm lại mã máy in và in thử thành công thì lưu lại.";
            }
            else
            {
                if (IsXPrinterUSB(printerType))
                {
                    reason = "Do không tìm thấy mã máy in USB";
                    approach = "Rút cáp USB và cắm lại, tìm lại mã máy in và in thử thành công thì lưu lại.";
                }
                else
                {
                    reason = "Do không đồng bộ được mạng wifi";
                    approach = "Đăng xuất, đăng nhập lại & tắt mở máy in để đồng bộ wifi. Hoặc rút cáp mạng, cắm lại và in thử.";
                }
            }

            description =
               $"• Cấu hình máy in:\n" +
               $"  - {printConfigInfo}\n\n" +
               $"• Nguyên nhân:\n" +
               $"  - {reason}\n\n" +
               $"• Hướng xử lý:\n" +
               $"  - {approach}";

            // Blocks the calling thread until the user closes the box, so it must run on a thread
            // that can show WPF UI.
            MessageBox.Show(description, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Same layout as the receipt message. The label kind picks a Bluetooth, USB or network
        /// reason, and the config line always names the label printer.
        /// </summary>
        public static void ShowErrorMessageByPrinterLabelType(PrinterLabelSetting printerLabelSetting, dynamic printerLabelType)
        {
            string title = "Phần mềm đang không thể kết nối tới:";
            string description, reason, approach;

            string printConfigInfo = "Máy in tem";

            reason = "";
            approach = "";
            if (IsXprinterLabelBluetoothType(printerLabelType))
            {
                reason = "Do không tìm thấy mã máy in bluetooth";
                approach = "Kết nối lại bluetooth với máy in, tìm lại mã máy in và in thử thành công thì lưu lại.";
            }
            else
            {
                if (IsXprinterLabelUSBType(printerLabelType))
                {
                    reason = "Do không tìm thấy mã máy in USB";
                    approach = "Rút cáp USB và cắm lại, tìm lại mã máy in và in thử thành công thì lưu lại.";
                }
                else
                {
                    reason = "Do không đồng bộ được mạng wifi";
                    approach = "Đăng xuất, đăng nhập lại & tắt mở máy in để đồng bộ wifi. Hoặc rút cáp mạng, cắm lại và in thử.";
                }
            }

            description =
               $"• Cấu hình máy in:\n" +
               $"  - {printConfigInfo}\n\n" +
               $"• Nguyên nhân:\n" +
               $"  - {reason}\n\n" +
               $"• Hướng xử lý:\n" +
               $"  - {approach}";

            MessageBox.Show(description, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// An explicit allowPrintBillWithAccent on the setting overrides the app settings even when
        /// it is false. Only a null value falls back to the three keys, and any one of them
        /// allowing the user is enough.
        /// </summary>
        public static bool CheckAllowToUseXprinterLib(PrinterSetting printerSetting, Dictionary<string, string> appSettings, object user)
        {
            // 1. Nếu có allowPrintBillWithAccent (không null) ưu tiên dùng cái này
            if (printerSetting?.allowPrintBillWithAccent != null)
            {
                return printerSetting.allowPrintBillWithAccent.Value;
            }

            // 2. Xử lý 3 setting key
            bool isUsingAllowKey1 = CheckAllowBySettingKey(appSettings, user, "TURN_ON_PRINT_XPRINTER_NEWLIB_FOR");
            bool isUsingAllowKey2 = CheckAllowBySettingKey(appSettings, user, "TURN_ON_PRINT_XPRINTER_NEWLIB_FOR2");
            bool isUsingAllowKey3 = CheckAllowBySettingKey(appSettings, user, "TURN_ON_PRINT_XPRINTER_NEWLIB_FOR3");

            return isUsingAllowKey1 || isUsingAllowKey2 || isUsingAllowKey3;
        }

        // Hàm phụ để giảm lặp code
        private static bool CheckAllowBySettingKey(Dictionary<string, string> appSettings, object user, string settingKey)
        {
            // A missing dictionary or key disables the feature for that key without reading the
            // user.
            if (appSettings == null || !appSettings.ContainsKey(settingKey))
                return false;

            string value = appSettings[settingKey];

            // "All"
            if (value.Equals("All", StringComparison.OrdinalIgnoreCase))
                return true;

            string userEmail = GetUserStringProperty(user, "Email");
            if (string.IsNullOrEmpty(userEmail))
                return false;

            // Email cách nhau bằng dấu phẩy
            return value.Split(',').Any(e => e != null && e.Trim().Equals(userEmail.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The phone is appended only when the resto store settings are shown, the label setting
        /// asks for it and the user has a non-empty Phone. Null or empty bill text is returned
        /// unchanged.
        /// </summary>
        public static string AddShopPhone(string billOrder, PrinterLabelSetting printerLabelSetting, Dictionary<string, string> appSettings, object user)
        {
            if (string.IsNullOrEmpty(billOrder)) return billOrder;

            string userPhone = GetUserStringProperty(user, "Phone");

            if (Helper.IsShowRestoStoreSettings(appSettings) &&
                printerLabelSetting != null &&
                printerLabelSetting.showPhoneOnLabel == true &&
                !string.IsNullOrEmpty(userPhone))
            {
                return billOrder + " - Hotline: " + userPhone;
            }
            else
            {
                return billOrder;
            }
        }

        /// <param name="fitsLine">Kiểm tra máy in có vẽ full-width dòng không (mm in tem). Null = chỉ kiểm tra ký tự.</param>
        public static List<string> BuildLabelHeaderLines(
            string billOrder,
            PrinterLabelSetting printerLabelSetting,
            Dictionary<string, string> appSettings,
            object user,
            int maxCharsLineHeader,
            Func<string, bool> fitsLine = null)
        {
            // With no fitsLine callback, the null-conditional result is null, which is not false,
            // so only the character limit applies. A callback can veto a line that is short enough
            // but too wide in millimetres.
            bool Fits(string s) => s.Length <= maxCharsLineHeader && (fitsLine?.Invoke(s) != false);

            string billOrderWithPhone = AddShopPhone(billOrder, printerLabelSetting, appSettings, user);

            // If no phone was added, the result equals billOrder; if the phone was added and the
            // whole text fits, it stays on one line. In both cases Helper splits it with the same
            // limit.
            if (string.IsNullOrEmpty(billOrderWithPhone) || billOrderWithPhone == billOrder || Fits(billOrderWithPhone))
            {
                return Helper.SplitInto2Strings(billOrderWithPhone, maxCharsLineHeader);
            }

            // For example, with a limit of 20, billOrder "#A12 Ban 5" (10 chars) and phone
            // "123456", the combined "#A12 Ban 5 - Hotline: 123456" has 28 chars and does not fit.
            // "Hotline: 123456" has 15 chars, so two lines are returned: the order, then the phone
            // line.
            string phoneLine = "Hotline: " + GetUserStringProperty(user, "Phone");
            if (billOrder.Length <= maxCharsLineHeader && Fits(phoneLine))
            {
                return [billOrder, phoneLine];
            }

            // Reached when the order itself is too long or the phone line does not fit; the
            // combined text is then split instead.
            return Helper.SplitInto2Strings(billOrderWithPhone, maxCharsLineHeader);
        }

        /// <summary>
        /// Without a label setting the footer is empty. Otherwise it shows the current date and
        /// time, preceded by Helper's price text and " - " unless hidePriceWhenPrint is true.
        /// </summary>
        public static string GetLabelFooterDisplay(decimal dishPrice, PrinterLabelSetting printerLabelSetting, Dictionary<string, string> appSettings, object user)
        {
            if (printerLabelSetting == null) return "";

            if (printerLabelSetting.hidePriceWhenPrint != null && printerLabelSetting.hidePriceWhenPrint == true)
            {
                return Helper.FormatDateTimeSlash(DateTime.Now);
            }
            else
            {
                return Helper.GetLabelDateAndPrice(dishPrice) + " - " + Helper.FormatDateTimeSlash(DateTime.Now);
            }
        }

        /// <summary>
        /// Reads merchantOrder.orderSource before anything else, so merchantOrder must not be null.
        /// For both order sources, the header shows unless hideHeaderWhenPrint is true, and a null
        /// setting shows it.
        /// </summary>
        public static bool IsShowHeaderInBill(PrinterSetting printerSetting, MerchantOrder merchantOrder)
        {
            if (Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            {
                if (printerSetting == null)
                {
                    return true;
                }
                return printerSetting.hideHeaderWhenPrint != true;
            }

            if (printerSetting == null)
            {
                return true;
            }
            return printerSetting.hideHeaderWhenPrint != true;
        }

        /// <summary>
        /// Resto and website orders use hidePriceWhenPrintResto, other orders use
        /// hidePriceWhenPrint. A null setting, or a flag that is null or false, shows prices.
        /// </summary>
        public static bool IsShowPriceInBill(PrinterSetting printerSetting, MerchantOrder merchantOrder)
        {
            if (Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            {
                if (printerSetting == null)
                {
                    return true;
                }
                return printerSetting.hidePriceWhenPrintResto != true;
            }

            if (printerSetting == null)
            {
                return true;
            }
            return printerSetting.hidePriceWhenPrint != true;
        }

        /// <summary>
        /// Xác định có hiển thị combo/promo trên bill hay không.
        /// </summary>
        public static bool IsShowDiscountInfoInBill(PrinterSetting printerSetting, MerchantOrder merchantOrder)
        {
            // Depends only on hideDiscountInfoWhenPrint; a null setting or a null flag shows the
            // discount info.
            if (printerSetting == null) return true;

            return printerSetting.hideDiscountInfoWhenPrint != true;
        }

        /// <summary>
        /// Same rule as IsShowPriceInBill, applied to an additional printer's setting.
        /// </summary>
        public static bool IsShowPriceInAdditionBill(AdditionPrinterSetting printerSetting, MerchantOrder merchantOrder)
        {
            if (Helper.IsOrderAtRestoOrWebsite(merchantOrder.orderSource))
            {
                if (printerSetting == null)
                {
                    return true;
                }
                return printerSetting.hidePriceWhenPrintResto != true;
            }

            if (printerSetting == null)
            {
                return true;
            }
            return printerSetting.hidePriceWhenPrint != true;
        }

        /// <summary>
        /// Unlike CheckAllowBySettingKey, an empty value is treated as off, and emails are compared
        /// by lower-casing both trimmed sides. A user without an email is allowed only by "All".
        /// </summary>
        public static bool CheckAllowToUseSlowPrinterMode(Dictionary<string, string> appSettings, object user)
        {
            bool allowUsing = false;
            string userEmail = GetUserStringProperty(user, "Email");

            if (appSettings != null &&
                appSettings.ContainsKey("TURN_ON_SLOW_PRINTER_MODE_FOR"))
            {
                string value = appSettings["TURN_ON_SLOW_PRINTER_MODE_FOR"];
                if (!string.IsNullOrEmpty(value))
                {
                    if (value.Equals("All", StringComparison.OrdinalIgnoreCase))
                    {
                        allowUsing = true;
                    }
                    else if (!string.IsNullOrEmpty(userEmail))
                    {
                        allowUsing = value.Split(',').Any(email => email != null && email.Trim().ToLower() == userEmail.Trim().ToLower());
                    }
                }
            }

            return allowUsing;
        }

        // Helper method để lấy property từ user
        private static string GetUserStringProperty(object user, string propertyName)
        {
            // Returns null when the user is null, when it has no public instance property with
            // that name in any letter case, or when the property value is null.
            if (user == null) return null;

            // Reflection lets any user type supply Email or Phone without sharing a common
            // interface.
            return user.GetType().GetProperty(propertyName, 
                System.Reflection.BindingFlags.Public | 
                System.Reflection.BindingFlags.Instance | 
                System.Reflection.BindingFlags.IgnoreCase)?.GetValue(user)?.ToString();
        }

        /// <summary>
        /// Chuyển tiếng Việt có dấu sang không dấu.
        /// Trả về chuỗi gốc nếu rỗng/null.
        /// </summary>
        public static string RemoveVietnameseAccents(string input)
        {
            // Works one char at a time, so only precomposed letters in the map change. A base
            // letter followed by a separate combining mark keeps that mark. For example, "Đường"
            // becomes "Duong".
            if (string.IsNullOrEmpty(input)) return input;

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (var c in input)
            {
                sb.Append(VietnameseAccentMap.TryGetValue(c, out var replacement) ? replacement : c);
            }
            return sb.ToString();
        }

        private static Dictionary<char, char> BuildVietnameseAccentMap()
        {
            var map = new Dictionary<char, char>();
            // Nguyên âm có dấu → không dấu
            var groups = new (string accented, char baseChar)[]
            {
                ("àáảãạăắằẳẵặâấầẩẫậ", 'a'), ("ÀÁẢÃẠĂẮẰẲẴẶÂẤẦẨẪẬ", 'A'),
                ("èéẻẽẹêếềểễệ", 'e'),       ("ÈÉẺẼẸÊẾỀỂỄỆ", 'E'),
                ("ìíỉĩị", 'i'),              ("ÌÍỈĨỊ", 'I'),
                ("òóỏõọôốồổỗộơớờởỡợ", 'o'),  ("ÒÓỎÕỌÔỐỒỔỖỘƠỚỜỞỠỢ", 'O'),
                ("ùúủũụưứừửữự", 'u'),       ("ÙÚỦŨỤƯỨỪỬỮỰ", 'U'),
                ("ỳýỷỹỵ", 'y'),              ("ỲÝỶỸỴ", 'Y'),
                ("đ", 'd'),                   ("Đ", 'D')
            };

            // Each accented char maps to its base letter; assigning by index means a repeated char
            // would overwrite rather than throw.
            foreach (var (accented, baseChar) in groups)
            foreach (var ch in accented)
                map[ch] = baseChar;

            return map;
        }

        /// <summary>
        /// A blank or missing name counts as virtual. Otherwise any case-insensitive match on
        /// OneNote, PDF, XPS or Fax marks it virtual, so "My pdf Writer" returns true.
        /// </summary>
        public static bool IsVirtualWindowsPrinter(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return true;
            return printerName.Contains("OneNote", StringComparison.OrdinalIgnoreCase)
                || printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase)
                || printerName.Contains("XPS", StringComparison.OrdinalIgnoreCase)
                || printerName.Contains("Fax", StringComparison.OrdinalIgnoreCase);
        }
    }
}
