using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ChiTietNhanVienPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private ChiTietNhanVienPageVM? _viewModel;
    private readonly IAttendanceService _attendanceService;
    private bool _isPasscodeVisible;
    /// <summary>
    /// Set while one passcode box writes into the other so the echoed change event returns early
    /// instead of looping back.
    /// </summary>
    private bool _suppressSync;

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Chi tiết nhân viên";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = false;

    public ChiTietNhanVienPage(IAttendanceService attendanceService)
    {
        InitializeComponent();
        _attendanceService = attendanceService;
    }

    /// <summary>
    /// The employee is set before DataContext so the first binding pass already sees it.
    /// </summary>
    public void Initialize(IPageNavigationService nav, ActiveEmployeeDto employee)
    {
        _viewModel = new ChiTietNhanVienPageVM(_attendanceService, nav);
        _viewModel.SetEmployee(employee);
        this.DataContext = _viewModel;
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so the view model and the plain text box are updated
    /// by hand here.
    /// </summary>
    private void PasscodeBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressSync) return;
        if (_viewModel != null && sender is PasswordBox pb)
        {
            _viewModel.Passcode = pb.Password;
            _suppressSync = true;
            PasscodeTextBox.Text = pb.Password;
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Mirror of the handler above for the visible text box; both paths keep the view model and
    /// both boxes equal.
    /// </summary>
    private void PasscodeTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_suppressSync) return;
        if (_viewModel != null && sender is TextBox tb)
        {
            _viewModel.Passcode = tb.Text;
            _suppressSync = true;
            PasscodeBox.Password = tb.Text;
            _suppressSync = false;
        }
    }

    /// <summary>
    /// Swaps which of the two synced boxes is visible; since they hold the same text, switching
    /// keeps the typed passcode.
    /// </summary>
    private void TogglePasscode_Click(object sender, RoutedEventArgs e)
    {
        _isPasscodeVisible = !_isPasscodeVisible;
        if (_isPasscodeVisible)
        {
            PasscodeBox.Visibility = Visibility.Collapsed;
            PasscodeTextBox.Visibility = Visibility.Visible;
            PasscodeTextBox.Focus();
            // Puts the caret after the last character so typing continues at the end.
            PasscodeTextBox.CaretIndex = PasscodeTextBox.Text.Length;
            TogglePasscodeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.EyeOutline;
        }
        else
        {
            PasscodeTextBox.Visibility = Visibility.Collapsed;
            PasscodeBox.Visibility = Visibility.Visible;
            PasscodeBox.Focus();
            TogglePasscodeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.EyeOffOutline;
        }
    }
}
