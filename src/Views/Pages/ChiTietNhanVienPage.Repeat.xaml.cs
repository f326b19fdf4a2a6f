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
    /// Set while one passcode box writes into the other, so the other box's change event does not
    /// copy the value back again.
    /// </summary>
    private bool _suppressSync;

    public bool ShowHeader => true;
    public string HeaderTitle => "Chi tiết nhân viên";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public ChiTietNhanVienPage(IAttendanceService attendanceService)
    {
        InitializeComponent();

        _attendanceService = attendanceService;
    }

    /// <summary>
    /// The employee is set before DataContext so the first binding pass sees a filled view model.
    /// </summary>
    public void Initialize(IPageNavigationService nav, ActiveEmployeeDto employee)
    {
        _viewModel = new ChiTietNhanVienPageVM(_attendanceService, nav);
        _viewModel.SetEmployee(employee);
        DataContext = _viewModel;
    }

    /// <summary>
    /// Both change handlers push the passcode to the view model and mirror it into the other box,
    /// so hidden and visible inputs hold the same text. Before Initialize nothing is copied.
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

    private void PasscodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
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
    /// Swaps which box is shown; their text already matches, so nothing is copied. The open-eye
    /// icon marks the visible state.
    /// </summary>
    private void TogglePasscode_Click(object sender, RoutedEventArgs e)
    {
        _isPasscodeVisible = !_isPasscodeVisible;
        if (_isPasscodeVisible)
        {
            PasscodeBox.Visibility = System.Windows.Visibility.Collapsed;
            PasscodeTextBox.Visibility = System.Windows.Visibility.Visible;
            PasscodeTextBox.Focus();
            // Move cursor to end of text
            PasscodeTextBox.CaretIndex = PasscodeTextBox.Text.Length;
            TogglePasscodeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.EyeOutline;
        }
        else
        {
            PasscodeTextBox.Visibility = System.Windows.Visibility.Collapsed;
            PasscodeBox.Visibility = System.Windows.Visibility.Visible;
            PasscodeBox.Focus();
            TogglePasscodeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.EyeOffOutline;
        }
    }
}
