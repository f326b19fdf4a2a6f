/*
 * Builds the page header toolbars in code, not XAML, for one TaiQuanPageVM instance. Each root
 * panel takes the view model as its DataContext, so the name-only bindings on its child buttons
 * resolve against that view model. A sub-account gets only the dine-in search/filter controls and
 * a reload button. Every other user gets the search/filter controls and three navigation buttons;
 * each button's visibility is bound to a view model flag. The search/filter controls subscribe to
 * the view model's PropertyChanged event, so their icon and search box stay in step whether the
 * flag changes from the UI or from the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.State;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Pages;

public static class TaiQuanHeaderContentFactory
{
    /// <summary>
    /// Child order sets the left-to-right order in the horizontal panel. The check is written as
    /// "== true", so only true takes the short path; false, and null if the property is nullable,
    /// get the full toolbar.
    /// </summary>
    public static UIElement CreateTaiQuanHeaderToolbar(TaiQuanPageVM vm)
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 8, 0),
            DataContext = vm
        };

        // Tài khoản phụ (chỉ phục vụ bàn): chỉ có tìm kiếm + nút reload
        if (GlobalCurrentUserState.Instance.IsSubAccount == true)
        {
            root.Children.Add(CreateDineInFilterSearchControls(vm));
            root.Children.Add(CreateReloadOrdersButton(vm));
            return root;
        }

        // Thêm bộ lọc tại bàn + nút ẩn/hiện tìm kiếm trước nút khoản chi
        root.Children.Add(CreateDineInFilterSearchControls(vm));

        // The three buttons below set no DataContext of their own. Their bindings inherit the root
        // panel's view model, which only works once they are added to root.
        var addExpenseButton = CreateAddExpenseButton(vm);
        addExpenseButton.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(TaiQuanPageVM.ShowAddExpenseInHeader))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });

        // This binds to the same flag as the expense button, so the two buttons always show and
        // hide together.
        var debtLedgerButton = CreateDebtLedgerButton(vm);
        debtLedgerButton.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(TaiQuanPageVM.ShowAddExpenseInHeader))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });

        // BooleanToVisibilityConverter maps false to Collapsed, not Hidden, so a hidden button
        // frees its space and the buttons after it shift left.
        var closeShiftButton = CreateCloseShiftButton(vm);
        closeShiftButton.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(TaiQuanPageVM.ShowCloseShiftInHeader))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });

        root.Children.Add(addExpenseButton);
        root.Children.Add(debtLedgerButton);
        root.Children.Add(closeShiftButton);
        return root;
    }

    /// <summary>
    /// Despite the method name, no expense button is added here. A sub-account gets a panel holding
    /// only the reload button, and everyone else gets an empty panel with the same margin and
    /// DataContext.
    /// </summary>
    public static UIElement CreateAddExpenseOnlyToolbar(TaiQuanPageVM vm)
    {
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 8, 0),
            DataContext = vm
        };
        if (GlobalCurrentUserState.Instance.IsSubAccount == true)
        {
            root.Children.Add(CreateReloadOrdersButton(vm));
            return root;
        }
        return root;
    }

    /// <summary>
    /// Local values set in the initializer (colors, padding, margin, font) outrank style setters,
    /// so they survive when the raised style is assigned later. If no Application exists or the
    /// resource is missing, the button keeps its default style with the same local values.
    /// </summary>
    private static Button CreateAddExpenseButton(TaiQuanPageVM vm)
    {
        var btn = new Button
        {
            ToolTip = "Thêm khoản chi",
            Foreground = new SolidColorBrush(Color.FromRgb(55, 48, 40)),
            Background = new SolidColorBrush(Color.FromRgb(255, 235, 59)), // Material yellow
            BorderBrush = new SolidColorBrush(Color.FromRgb(245, 200, 40)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        // Assigning a command ties the button's enabled state to that command's CanExecute, so the
        // view model decides when the button can be clicked.
        btn.Command = vm.NavigateToAddExpenseCommand;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.AttachMoney,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 48, 40)),
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 6, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Khoản chi",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(55, 48, 40)),
            FontWeight = FontWeights.SemiBold
        });

        // The content is a horizontal stack of an icon and a label, and both get the same
        // foreground as the button.
        btn.Content = stack;

        // Style: cùng kiểu MaterialDesignRaisedButton, corner 18
        MaterialDesignThemes.Wpf.ButtonAssist.SetCornerRadius(btn, new CornerRadius(18));
        // The corner radius is an attached property set directly on the button, so replacing the
        // Style on the next lines does not discard it.
        var styleBtn = Application.Current?.TryFindResource("MaterialDesignRaisedButton") as Style;
        if (styleBtn is not null)
        {
            btn.Style = styleBtn;
        }

        return btn;
    }

    /// <summary>
    /// Built the same way as the expense button: local colors, a navigation command, icon plus
    /// label content, corner radius, then the raised style if it can be found.
    /// </summary>
    private static Button CreateDebtLedgerButton(TaiQuanPageVM vm)
    {
        var btn = new Button
        {
            ToolTip = "Sổ công nợ",
            Foreground = new SolidColorBrush(Color.FromRgb(184, 114, 10)),
            Background = new SolidColorBrush(Color.FromRgb(253, 243, 231)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(184, 114, 10)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        btn.Command = vm.NavigateToDebtLedgerCommand;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Receipt,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 114, 10)),
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 6, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Sổ công nợ",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(184, 114, 10)),
            FontWeight = FontWeights.SemiBold
        });

        btn.Content = stack;

        // Style: cùng kiểu MaterialDesignRaisedButton, corner 18
        MaterialDesignThemes.Wpf.ButtonAssist.SetCornerRadius(btn, new CornerRadius(18));
        var styleBtn = Application.Current?.TryFindResource("MaterialDesignRaisedButton") as Style;
        if (styleBtn is not null)
        {
            btn.Style = styleBtn;
        }

        return btn;
    }

    /// <summary>
    /// Unlike the other two buttons, this one has no right margin, because it is the last item in
    /// the full toolbar. Its padding is also slightly wider and its icon slightly smaller.
    /// </summary>
    private static Button CreateCloseShiftButton(TaiQuanPageVM vm)
    {
        var btn = new Button
        {
            ToolTip = "Đóng ca",
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 8, 14, 8),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        };
        btn.Command = vm.NavigateToCloseShiftCommand;

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.CheckCircleOutline,
            Foreground = Brushes.White,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 0)
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Đóng ca",
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold
        });

        btn.Content = stack;

        MaterialDesignThemes.Wpf.ButtonAssist.SetCornerRadius(btn, new CornerRadius(18));
        var styleBtn = Application.Current?.TryFindResource("MaterialDesignRaisedButton") as Style;
        if (styleBtn is not null)
        {
            btn.Style = styleBtn;
        }

        return btn;
    }

    /// <summary>
    /// SetBinding below replaces the initial Collapsed value, so once the binding resolves, the
    /// whole group's visibility follows ShowDineInFilterControls.
    /// </summary>
    private static UIElement CreateDineInFilterSearchControls(TaiQuanPageVM vm)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            DataContext = vm,
            Visibility = Visibility.Collapsed
        };
        stack.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding(nameof(TaiQuanPageVM.ShowDineInFilterControls))
        {
            Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
        });

        // Search box container với border cong và căn giữa dọc
        var searchBoxContainer = new Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2e376b")!),
            BorderBrush = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Height = 36,
            MinWidth = 180,
            MaxWidth = 280,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(12, 0, 4, 0)
        };

        // The first column is star-sized so the text box takes all the width the border's
        // MinWidth/MaxWidth range allows. The second is Auto, so it collapses to nothing while the
        // clear button is hidden.
        var searchBoxGrid = new Grid();
        searchBoxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchBoxGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var searchTextBox = new TextBox
        {
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            CaretBrush = new SolidColorBrush(Colors.White)
        };
        // The hint, the hint color and the transparent underline are attached properties read by
        // the Material Design text box template. They have no effect if that template is not
        // applied.
        HintAssist.SetHint(searchTextBox, "Tìm mã đơn hàng...");
        HintAssist.SetForeground(searchTextBox, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b0b0b0")!));
        TextFieldAssist.SetUnderlineBrush(searchTextBox, Brushes.Transparent);
        searchTextBox.Padding = new Thickness(0);
        // TwoWay with the PropertyChanged trigger pushes every keystroke into
        // SearchingDineInOrderCode immediately, rather than waiting until focus is lost.
        searchTextBox.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(TaiQuanPageVM.SearchingDineInOrderCode))
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        Grid.SetColumn(searchTextBox, 0);

        var clearBtn = new Button
        {
            Content = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Close, Width = 16, Height = 16 },
            Style = Application.Current?.TryFindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b0b0b0")!),
            Width = 28,
            Height = 28,
            ToolTip = "Xóa tìm kiếm",
            Visibility = Visibility.Collapsed
        };
        // Setting Text to empty raises TextChanged, which hides this button, and the two-way
        // binding pushes the empty string to the view model. Focus goes back to the box so the
        // user can type a new code.
        clearBtn.Click += (s, e) =>
        {
            searchTextBox.Text = string.Empty;
            searchTextBox.Focus();
        };
        // The clear button starts collapsed and only appears once the box holds at least one
        // character, including a space.
        searchTextBox.TextChanged += (s, e) =>
        {
            clearBtn.Visibility = string.IsNullOrEmpty(searchTextBox.Text) ? Visibility.Collapsed : Visibility.Visible;
        };
        Grid.SetColumn(clearBtn, 1);

        searchBoxGrid.Children.Add(searchTextBox);
        searchBoxGrid.Children.Add(clearBtn);
        searchBoxContainer.Child = searchBoxGrid;
        
        stack.Children.Add(searchBoxContainer);

        // Nút filter icon
        var filterIcon = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Filter,
            Width = 22,
            Height = 22
        };
        var filterBtn = new Button
        {
            Content = filterIcon,
            Style = Application.Current?.TryFindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush(Colors.Yellow),
            Width = 36,
            Height = 36,
            ToolTip = "Lọc đơn hàng",
            Margin = new Thickness(0, 0, 2, 0)
        };
        // The click flips the view model flag and then updates the UI directly. If the view model
        // raises PropertyChanged for the flag, the handler further down sets the same icon and
        // visibility again, which is harmless.
        filterBtn.Click += (s, e) =>
        {
            vm.IsDineInOrderSourceFiltering = !vm.IsDineInOrderSourceFiltering;
            // Cập nhật icon
            filterIcon.Kind = vm.IsDineInOrderSourceFiltering ? MaterialDesignThemes.Wpf.PackIconKind.FilterOff : MaterialDesignThemes.Wpf.PackIconKind.Filter;
            // Tự động hiện/ẩn search box theo trạng thái filter
            if (vm.IsDineInOrderSourceFiltering)
            {
                // Opening the filter reveals the search box and moves focus into it, ready for
                // typing.
                searchBoxContainer.Visibility = Visibility.Visible;
                searchTextBox.Focus();
            }
            else
            {
                // Closing the filter also empties the text, which clears the bound search code in
                // the view model. The PropertyChanged handler below only hides the box and leaves
                // the text alone.
                searchBoxContainer.Visibility = Visibility.Collapsed;
                searchTextBox.Text = string.Empty;
            }
        };
        // Theo dõi khi `IsDineInOrderSourceFiltering` thay đổi (từ ViewModel) để cập nhật icon
        vm.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == nameof(TaiQuanPageVM.IsDineInOrderSourceFiltering))
            {
                // The handler may run on whatever thread raised the event. Invoke runs the update
                // synchronously on the UI thread, which owns filterIcon and searchBoxContainer. If
                // Application.Current is null, the update is skipped.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    filterIcon.Kind = vm.IsDineInOrderSourceFiltering ? MaterialDesignThemes.Wpf.PackIconKind.FilterOff : MaterialDesignThemes.Wpf.PackIconKind.Filter;
                    // Auto show/hide search box theo state
                    searchBoxContainer.Visibility = vm.IsDineInOrderSourceFiltering ? Visibility.Visible : Visibility.Collapsed;
                });
            }
        };
        stack.Children.Add(filterBtn);

        return stack;
    }

    private static Button CreateReloadOrdersButton(TaiQuanPageVM vm)
    {
        var icon = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Refresh,
            Width = 22,
            Height = 22
        };
        var btn = new Button
        {
            ToolTip = "Làm mới danh sách đơn",
            Content = icon,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!),
            Width = 36,
            Height = 36,
        };
        // The search is reset only when it holds visible text. For example, a code of "A12" is
        // cleared and filtering is turned off, which collapses the search box through the
        // PropertyChanged handler. A code of only spaces is left as it is, with filtering
        // unchanged.
        btn.Click += (s, e) =>
        {
            if (!string.IsNullOrWhiteSpace(vm.SearchingDineInOrderCode))
            {
                vm.SearchingDineInOrderCode = string.Empty;
                vm.IsDineInOrderSourceFiltering = false;
            }
            // The reload command runs on every click, whether or not the search was reset, and
            // Execute is called without checking CanExecute first.
            vm.LoadDineInOrdersCommand.Execute(null);
        };
        // The icon-button style is applied after the initializer, so the local foreground and size
        // still win. Without the resource, a plain Button holding the icon is returned.
        var style = Application.Current?.TryFindResource("MaterialDesignIconButton") as Style;
        if (style is not null)
        {
            btn.Style = style;
        }
        return btn;
    }
}
