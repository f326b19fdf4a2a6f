/*
 * Shows in-app notices for a WPF app built on MaterialDesignThemes: a success toast that hides
 * itself, placed in a panel named "ToastHost" on the main window, and modal cards shown through
 * DialogHost. Each modal card is built in code and gets a scale-and-fade entrance from
 * ApplyOpenAnimation. Before showing a card, the code waits until no mouse button is held. It then
 * tries the "RootDialog" host, and for some methods also "DetailDialog", before falling back to a
 * standard MessageBox. Card buttons close the host through DialogHost.CloseDialogCommand, and
 * their CommandParameter becomes the awaited result. The alert methods share CreateAlertDialog and
 * ShowDialogSafeAsync, while the dish and yes/no dialogs build their own cards and handle host
 * lookup themselves.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Collections.Generic;
using System.Linq;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Helper class để hiển thị Material Design dialogs.
    /// Thay thế MessageBox.Show() với Material Design.
    /// </summary>
    public static class MaterialDialogHelper
    {
        /// <summary>
        /// Length in milliseconds of the dialog entrance in ApplyOpenAnimation. Opacity, scale and
        /// offset all use this value, so they finish together.
        /// </summary>
        private const int OpenMs = 260;
        /// <summary>
        /// Starting scale of the entrance, which grows to 1.0. For example, a 400-pixel-wide card
        /// starts at about 368 pixels and grows around the origin set in ApplyOpenAnimation.
        /// </summary>
        private const double OpenScaleFrom = 0.92;

        /// <summary>
        /// Hiển thị toast thông báo thành công ở phía trên cửa sổ, tự ẩn sau 5 giây.
        /// </summary>
        public static void ShowSuccessToast(string message, int durationMs = 5000)
        {
            // Without a running Application there is no dispatcher or main window, so the toast is
            // dropped silently.
            var app = Application.Current;
            if (app == null) return;

            // The toast is built on the UI thread through the dispatcher, so this method can be
            // called from any thread. The work is queued, not awaited, so the method returns
            // before the toast appears.
            app.Dispatcher.InvokeAsync(() =>
            {
                var window = app.MainWindow;
                if (window == null) return;
                // Looks up the host by name in the window's name scope first and falls back to
                // walking the visual tree. When neither finds a Panel with that name, no toast is
                // shown.
                var toastHost = window.FindName("ToastHost") as Panel
                    ?? FindVisualChild<Panel>(window, "ToastHost");
                if (toastHost == null) return;

                // Same green as the success alert icon in ShowSuccessAsync.
                var successColor = (Color)ColorConverter.ConvertFromString("#2E7D32");

                // The toast is centered at the top of the host with a 16-pixel top margin. Its
                // width stays between 260 and 420 pixels, so long messages wrap instead of
                // widening it.
                var toast = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(187, 222, 187)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 6, 16, 6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 16, 0, 0),
                    MaxWidth = 420,
                    MinWidth = 260,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };

                var content = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = new PackIcon
                {
                    Kind = PackIconKind.CheckCircle,
                    Width = 22,
                    Height = 22,
                    Foreground = new SolidColorBrush(successColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                var text = new TextBlock
                {
                    Text = message,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(27, 88, 27)),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                content.Children.Add(icon);
                content.Children.Add(text);
                toast.Child = content;

                // Animation: slide from top (like notification)
                toast.Opacity = 0;
                // The toast starts 40 pixels above its resting place and fully transparent. The
                // Loaded handler animates both values back to rest.
                var translateY = new TranslateTransform(0, -40);
                toast.RenderTransform = translateY;
                // Adding the toast to the host puts it in the tree so Loaded will fire. Several
                // toasts can be in the host at once, each with its own timer.
                toastHost.Children.Add(toast);

                // The animations start in Loaded so they run once the toast is in the tree. The
                // hide timer is also created here, so durationMs counts from when the toast loads,
                // not from the call.
                toast.Loaded += (_, _) =>
                {
                    // Fade in + slide down
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    var slideIn = new DoubleAnimation(-40, 0, TimeSpan.FromMilliseconds(280))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    // Opacity and vertical offset animate together over the same 280 ms with an
                    // ease-out curve.
                    toast.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                    translateY.BeginAnimation(TranslateTransform.YProperty, slideIn);

                    // Auto-hide after durationMs: fade out + slide up
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(durationMs)
                    };
                    // The timer stops on its first tick, so the exit runs once. With the default
                    // 5000 ms, the toast stays about 5 s after loading and then takes 260 ms to
                    // leave.
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(260))
                        {
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                        };
                        var slideOut = new DoubleAnimation(0, -40, TimeSpan.FromMilliseconds(260))
                        {
                            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                        };
                        // The toast is removed from the host only after the fade-out completes, so
                        // it is not cut off mid-animation. The upward slide runs alongside it with
                        // the same 260 ms length.
                        fadeOut.Completed += (_, _) => toastHost.Children.Remove(toast);
                        toast.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                        translateY.BeginAnimation(TranslateTransform.YProperty, slideOut);
                    };
                    timer.Start();
                };
            });
        }

        /// <summary>
        /// Depth-first search in visual-tree order: each child is checked before its own
        /// descendants, and those before the child's later siblings. The first element of type T
        /// whose Name matches is returned, or null when the subtree has none. Only visual children
        /// are visited, so an element not yet in the visual tree is not found.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T fe && fe.Name == name) return fe;
                var result = FindVisualChild<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Hiển thị error dialog.
        /// </summary>
        public static async Task ShowErrorAsync(string message, string title = "Lỗi")
        {
            // Red alert icon on a light red circle. The button closes the host, and nothing from
            // the dialog is returned to the caller.
            var view = CreateAlertDialog(
                PackIconKind.AlertCircle,
                "#D32F2F",
                "#FFEBEE",
                title,
                message,
                "Đóng");
            // ShowDialogSafeAsync also gets the title and message so the same text can appear in a
            // MessageBox if no DialogHost can show the card.
            await ShowDialogSafeAsync(view, title, message);
        }

        /// <summary>
        /// Hiển thị success dialog.
        /// </summary>
        public static async Task ShowSuccessAsync(string message, string title = "Thành công")
        {
            // Same flow as ShowErrorAsync, with a green check icon on a light green circle.
            var view = CreateAlertDialog(
                PackIconKind.CheckCircle,
                "#2E7D32",
                "#E8F5E9",
                title,
                message,
                "Đóng");
            await ShowDialogSafeAsync(view, title, message);
        }

        /// <summary>
        /// Hiển thị warning dialog.
        /// </summary>
        public static async Task ShowWarningAsync(string message, string title = "Cảnh báo")
        {
            // Same flow as ShowErrorAsync, with an orange outlined alert icon on a pale orange
            // circle.
            var view = CreateAlertDialog(
                PackIconKind.AlertOutline,
                "#E65100",
                "#FFF3E0",
                title,
                message,
                "Đóng");
            await ShowDialogSafeAsync(view, title, message);
        }

        /// <summary>
        /// Unlike the other alert methods, the title comes first and is required. The card shows a
        /// red shield icon, and its button reads "Đã hiểu" instead of "Đóng".
        /// </summary>
        public static async Task ShowPermissionDeniedAsync(string title, string message)
        {
            var view = CreateAlertDialog(
                PackIconKind.ShieldAccountOutline,
                "#D32F2F",
                "#FFEBEE",
                title,
                message,
                "Đã hiểu");
            await ShowDialogSafeAsync(view, title, message);
        }

        /// <summary>
        /// Hiển thị dialog thông báo cấu hình công thức. Trả về true = Tiếp tục trừ kho, false = Đã hiểu.
        /// Nếu có lỗi (chưa cấu hình công thức) thì chỉ có nút "Đã hiểu". Nếu chỉ cảnh báo thì có cả "Tiếp tục trừ kho" và "Đã hiểu".
        /// </summary>
        /// <param name="dishes">Danh sách món với FormulaId, ErrorText, WarnText (theo yêu cầu trừ kho).</param>
        public static async Task<bool?> ShowDishConfigInfoAsync(IEnumerable<DishConfigItem> dishes)
        {
            // The sequence is read into a list once, because it is tested, counted and indexed
            // below.
            var list = dishes.ToList();
            // True only when the list is not empty and every dish has no formula id, no error and
            // a warning; a single dish that breaks any of these makes it false, which hides the
            // continue button. Example: two dishes, both with FormulaId and ErrorText null and
            // WarnText set, give true. An empty list gives false.
            var onlyWarnings = list.Count > 0 && list.All(d => d.FormulaId == null && d.ErrorText == null && d.WarnText != null);

            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(16),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                MinWidth = 380,
                MaxWidth = 560,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // Holds, from top to bottom, the heading, instructions, dish list, optional note and
            // buttons.
            var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 16) };
            panel.Children.Add(new TextBlock
            {
                Text = "Bạn cần cấu hình đầy đủ công thức món để tiếp tục trừ kho",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 46)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Truy cập trang https://store.jalnoro.example để cấu hình công thức cho các món sau:",
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // The list is capped at 280 pixels high, and the ScrollViewer inside shows a vertical
            // bar only when the rows overflow.
            var listContainer = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                MaxHeight = 280,
                Margin = new Thickness(0, 0, 0, 12)
            };
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var itemsPanel = new StackPanel();
            for (int i = 0; i < list.Count; i++)
            {
                var item = list[i];
                // Even-indexed rows get a light grey background and odd rows white, so rows 0, 2
                // and 4 are grey.
                var rowBg = i % 2 == 0 ? new SolidColorBrush(Color.FromRgb(249, 249, 249)) : new SolidColorBrush(Colors.White);
                // Each row has a 4-pixel colored bar on its left edge only.
                var row = new Border
                {
                    Background = rowBg,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(62, 9, 112)),
                    BorderThickness = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(10, 8, 10, 8)
                };
                var rowPanel = new StackPanel();
                // The name gets a 4-pixel bottom gap only when an error or warning line follows
                // it.
                rowPanel.Children.Add(new TextBlock
                {
                    Text = item.Name,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(34, 34, 34)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, (item.ErrorText != null || item.WarnText != null) ? 4 : 0)
                });
                // A dish can show both an error line and a warning line, and the error line is
                // always placed above the warning.
                if (item.ErrorText != null)
                {
                    var errLine = new StackPanel { Orientation = Orientation.Horizontal };
                    errLine.Children.Add(new PackIcon { Kind = PackIconKind.AlertCircle, Width = 14, Height = 14, Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53)), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                    errLine.Children.Add(new TextBlock { Text = "Lỗi: ", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53)), Margin = new Thickness(0, 0, 4, 0) });
                    errLine.Children.Add(new TextBlock { Text = item.ErrorText, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(229, 57, 53)), TextWrapping = TextWrapping.Wrap });
                    rowPanel.Children.Add(errLine);
                }
                if (item.WarnText != null)
                {
                    var warnLine = new StackPanel { Orientation = Orientation.Horizontal };
                    warnLine.Children.Add(new PackIcon { Kind = PackIconKind.Warning, Width = 14, Height = 14, Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
                    warnLine.Children.Add(new TextBlock { Text = "Cảnh báo: ", FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)), Margin = new Thickness(0, 0, 4, 0) });
                    warnLine.Children.Add(new TextBlock { Text = item.WarnText, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)), TextWrapping = TextWrapping.Wrap });
                    rowPanel.Children.Add(warnLine);
                }
                row.Child = rowPanel;
                itemsPanel.Children.Add(row);
                // A 1-pixel divider goes between rows but not after the last one, so n dishes give
                // n−1 dividers.
                if (i < list.Count - 1)
                    itemsPanel.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(224, 224, 224)) });
            }
            // With no dishes the list shows a placeholder. Because onlyWarnings is false for an
            // empty list, only the "Đã hiểu" button appears.
            if (list.Count == 0)
            {
                itemsPanel.Children.Add(new TextBlock { Text = "Không có món cần cấu hình", FontStyle = FontStyles.Italic, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 8), Foreground = Brushes.Gray });
            }
            scroll.Content = itemsPanel;
            listContainer.Child = scroll;
            panel.Children.Add(listContainer);

            var buttonsPanel = new StackPanel();
            // The continue option exists only in the all-warnings case. Any error or configured
            // formula leaves the user with the close button alone.
            if (onlyWarnings)
            {
                // Closes the host with true, which the caller receives as the choice to continue.
                var continueBtn = new Button
                {
                    Content = "Tiếp tục trừ kho",
                    Background = new SolidColorBrush(Color.FromRgb(87, 78, 0)),
                    Foreground = new SolidColorBrush(Colors.White),
                    MinHeight = 40,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Command = DialogHost.CloseDialogCommand,
                    CommandParameter = true,
                    Margin = new Thickness(0, 0, 0, 8),
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                ButtonAssist.SetCornerRadius(continueBtn, new CornerRadius(8));
                buttonsPanel.Children.Add(continueBtn);
                // This note goes into the outer panel before buttonsPanel is added, so it sits
                // between the list and the buttons.
                panel.Children.Add(new TextBlock
                {
                    Text = "Tiếp tục trừ kho sẽ bỏ qua trừ kho các món có cảnh báo này",
                    FontSize = 11,
                    FontStyle = FontStyles.Italic,
                    TextAlignment = TextAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 6)
                });
            }
            // Shown in every case and closes the host with false.
            var closeBtn = new Button
            {
                Content = "Đã hiểu",
                MinHeight = 40,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                Command = DialogHost.CloseDialogCommand,
                CommandParameter = false,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            ButtonAssist.SetCornerRadius(closeBtn, new CornerRadius(8));
            buttonsPanel.Children.Add(closeBtn);
            panel.Children.Add(buttonsPanel);
            card.Child = panel;

            // The entrance animation is attached before showing, so it plays when the card loads
            // inside the host.
            ApplyOpenAnimation(card);
            // Waits for the mouse to be released before opening, as the other dialog methods do.
            await WaitForMouseReleaseAsync();
            // Tries each named host in order. Any exception, not only the host-lookup messages
            // filtered first, moves on to the next name with the same card.
            foreach (var id in new[] { "RootDialog", "DetailDialog" })
            {
                try
                {
                    // The result is the closing button's CommandParameter: true to continue or
                    // false for "Đã hiểu". It can also be null if the host closes some other way.
                    return await DialogHost.Show(card, id) as bool?;
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("Unable to find a DialogHost") || ex.Message.Contains("No loaded DialogHost") || ex.Message.Contains("DialogHost is already open"))
                {
                    continue;
                }
                catch (Exception)
                {
                    continue;
                }
            }
            try
            {
                // Last attempt without a host identifier, leaving the choice of host to
                // DialogHost.
                return await DialogHost.Show(card) as bool?;
            }
            catch (Exception)
            {
                // If no host works, the user sees only a plain warning, and false is returned as
                // if "Đã hiểu" had been pressed.
                MessageBox.Show("Vui lòng cấu hình công thức món trước khi trừ kho.", "Cấu hình công thức", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Hiển thị confirmation dialog với 2 nút: Có và Không.
        /// </summary>
        /// <param name="message">Nội dung thông báo</param>
        /// <param name="title">Tiêu đề dialog (mặc định: "Xác nhận")</param>
        /// <param name="yesText">Chữ trên nút Có (mặc định: "Đồng ý")</param>
        /// <param name="noText">Chữ trên nút Không (mặc định: "Không")</param>
        /// <returns>True nếu người dùng chọn Có, False nếu chọn Không, null nếu dialog bị đóng</returns>
        public static async Task<bool?> ShowConfirmYesNoAsync(
            string message,
            string title = "Xác nhận",
            string yesText = "Đồng ý",
            string noText = "Không")
        {
            // Same card frame as the alert dialogs, but allowed up to 460 pixels wide.
            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(16),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                MinWidth = 320,
                MaxWidth = 460,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };
            // Three auto-sized rows hold the title, the message and the button row.
            var panel = new Grid();
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 46)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 20, 24, 12)
            };
            Grid.SetRow(titleText, 0);
            panel.Children.Add(titleText);

            var messageText = new TextBlock
            {
                Text = message,
                FontSize = 16,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24,
                Margin = new Thickness(24, 0, 24, 18),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(messageText, 1);
            panel.Children.Add(messageText);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 0, 24, 22)
            };

            // The "no" button sits to the left of the "yes" button with a 12-pixel gap and closes
            // the host with false.
            var cancelBtn = new Button
            {
                Content = noText,
                MinWidth = 112,
                MinHeight = 44,
                FontSize = 15,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 12, 0),
                Style = (Application.Current.FindResource("MaterialDesignOutlinedButton") as Style)
                    ?? (Application.Current.FindResource("MaterialDesignFlatButton") as Style),
                Command = DialogHost.CloseDialogCommand,
                CommandParameter = false
            };
            ButtonAssist.SetCornerRadius(cancelBtn, new CornerRadius(10));

            // The confirm button keeps the default button style and closes the host with true.
            var confirmBtn = new Button
            {
                Content = yesText,
                MinWidth = 112,
                MinHeight = 44,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Command = DialogHost.CloseDialogCommand,
                CommandParameter = true
            };
            ButtonAssist.SetCornerRadius(confirmBtn, new CornerRadius(10));

            buttons.Children.Add(cancelBtn);
            buttons.Children.Add(confirmBtn);
            Grid.SetRow(buttons, 2);
            panel.Children.Add(buttons);
            card.Child = panel;

            // The entrance is attached before the mouse wait so the card is ready when the host
            // loads it.
            ApplyOpenAnimation(card);
            await WaitForMouseReleaseAsync();
            try
            {
                // Only "RootDialog" is tried here, unlike the other dialogs. Null comes back when
                // the host closes without either button.
                return await DialogHost.Show(card, "RootDialog") as bool?;
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("Unable to find a DialogHost") || ex.Message.Contains("No loaded DialogHost") || ex.Message.Contains("DialogHost is already open"))
            {
                // The fallback has no closed state: Yes maps to true and anything else to false.
                // Exceptions other than the three filtered host messages are not caught and reach
                // the caller.
                var result = MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                return result == MessageBoxResult.Yes;
            }
        }

        /// <summary>
        /// Chờ cho đến khi chuột được thả (tránh crash dialog khi chuột đang nhấn).
        /// </summary>
        private static async Task WaitForMouseReleaseAsync()
        {
            var dispatcher = Application.Current?.Dispatcher;
            // Returns at once when called off the UI thread or without an Application, because the
            // mouse-state checks and the dispatcher yield below need the UI thread.
            if (dispatcher == null || !dispatcher.CheckAccess()) return;
            // If neither the left nor the right button is down, there is nothing to wait for.
            if (System.Windows.Input.Mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed &&
                System.Windows.Input.Mouse.RightButton != System.Windows.Input.MouseButtonState.Pressed)
                return;
            // Polls every 15 ms while the left or right button is down, for at most 1500 ms. A
            // held button therefore delays the dialog by up to about 1.5 s, not indefinitely.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while ((System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed ||
                   System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed) &&
                   sw.ElapsedMilliseconds < 1500)
            {
                await Task.Delay(15);
            }
            // An empty work item at Input priority lets input already queued, such as the release
            // event, be processed before the dialog opens.
            await dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Hiển thị dialog an toàn, chờ mouse release trước và retry nếu gặp lỗi DialogHost.
        /// </summary>
        private static async Task ShowDialogSafeAsync(object view, string title, string message)
        {
            // Runs before any host is tried, so the release wait happens once and not for each
            // host name.
            await WaitForMouseReleaseAsync();
            // Tries "RootDialog" first, then "DetailDialog". Only the three filtered host messages
            // move on to the next name; any other exception reaches the caller.
            foreach (var id in new[] { "RootDialog", "DetailDialog" })
            {
                try
                {
                    // Returns once the dialog has closed, and the dialog result is ignored.
                    await DialogHost.Show(view, id);
                    return;
                }
                catch (System.InvalidOperationException ex) when (
                    ex.Message.Contains("Unable to find a DialogHost") ||
                    ex.Message.Contains("No loaded DialogHost") ||
                    ex.Message.Contains("DialogHost is already open"))
                {
                    continue;
                }
            }
            // Fallback: standard MessageBox so the message is always shown
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Tạo Material Design alert dialog với icon và nút OK.
        /// </summary>
        private static Border CreateAlertDialog(PackIconKind iconKind, string iconHex, string iconBgHex, string title, string message, string primaryText)
        {
            // White card with 16-pixel rounded corners, between 320 and 440 pixels wide, shared by
            // all the alert methods.
            var card = new Border
            {
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(16),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                MinWidth = 320,
                MaxWidth = 440,
                SnapsToDevicePixels = true,
                UseLayoutRounding = true
            };

            // Four auto-sized rows hold the title, icon circle, message and button, from top to
            // bottom.
            var panel = new Grid
            {
                Margin = new Thickness(0)
            };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Tiêu đề
            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 46)),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(24, 20, 24, 8)
            };
            Grid.SetRow(titleText, 0);
            panel.Children.Add(titleText);

            // Icon trong vòng tròn: căn giữa hoàn toàn
            var iconCircle = new Border
            {
                Width = 52,
                Height = 52,
                CornerRadius = new CornerRadius(26),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 12),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconBgHex)),
                Child = new PackIcon
                {
                    Kind = iconKind,
                    Width = 28,
                    Height = 28,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(iconHex))
                }
            };
            // A 52-pixel square with a 26-pixel corner radius is drawn as a circle, with the
            // 28-pixel icon centered inside it. Both colors are parsed from the hex strings passed
            // in.
            Grid.SetRow(iconCircle, 1);
            panel.Children.Add(iconCircle);

            // Nội dung
            var messageText = new TextBlock
            {
                Text = message,
                FontSize = 16,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 24,
                Margin = new Thickness(24, 0, 24, 20),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Grid.SetRow(messageText, 2);
            panel.Children.Add(messageText);

            // Nút OK
            var btnContainer = new Border
            {
                Padding = new Thickness(24, 0, 24, 22),
                Background = Brushes.Transparent
            };
            // The only button on the card, centered, which closes the host with true.
            var primaryButton = new Button
            {
                Content = primaryText,
                MinHeight = 32,
                MinWidth = 120,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Command = DialogHost.CloseDialogCommand,
                CommandParameter = true,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            ButtonAssist.SetCornerRadius(primaryButton, new CornerRadius(10));

            btnContainer.Child = primaryButton;
            Grid.SetRow(btnContainer, 3);
            panel.Children.Add(btnContainer);

            card.Child = panel;

            // The animation is attached here, so every alert card built by this method opens the
            // same way.
            ApplyOpenAnimation(card);
            return card;
        }

        /// <summary>
        /// Material Design dialog open: subtle scale + fade (respects platform look).
        /// </summary>
        private static void ApplyOpenAnimation(FrameworkElement element)
        {
            // The element starts transparent, at 92% size and 10 pixels low. The transforms are
            // kept in locals so the Loaded handler animates these same instances.
            element.Opacity = 0.0;
            var scale = new ScaleTransform(OpenScaleFrom, OpenScaleFrom);
            var translate = new TranslateTransform(0, 10);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(translate);
            element.RenderTransform = group;
            // Scaling happens around the horizontal center and slightly above the vertical center.
            element.RenderTransformOrigin = new Point(0.5, 0.45);

            // The handler stays attached, so each Loaded event restarts the entrance from its
            // start values.
            element.Loaded += (_, _) =>
            {
                var duration = TimeSpan.FromMilliseconds(OpenMs);
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

                // All four animations share the 260 ms duration and the same ease-out curve.
                element.BeginAnimation(FrameworkElement.OpacityProperty,
                    new DoubleAnimation(0.0, 1.0, duration) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(OpenScaleFrom, 1.0, duration) { EasingFunction = ease });
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(OpenScaleFrom, 1.0, duration) { EasingFunction = ease });
                translate.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(10, 0, duration) { EasingFunction = ease });
            };
        }

        /// <summary>
        /// Dữ liệu món hàng dùng cho dialog cấu hình công thức.
        /// </summary>
        public class DishConfigItem
        {
            /// <summary>
            /// Shown as the row title. It defaults to an empty string rather than null.
            /// </summary>
            public string Name { get; set; } = "";
            /// <summary>
            /// Only whether this is null is checked here: a non-null value makes the all-warnings
            /// test false.
            /// </summary>
            public int? FormulaId { get; set; }
            /// <summary>
            /// When set, the row shows a red error line, and the continue button is hidden.
            /// </summary>
            public string? ErrorText { get; set; }
            /// <summary>
            /// When set, the row shows an orange warning line. The continue button appears only if
            /// every dish has one.
            /// </summary>
            public string? WarnText { get; set; }
        }
    }
}
