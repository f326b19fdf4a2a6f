using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Components;

/// <summary>
/// 관리자 PIN 잠금 오버레이: 입력 UI + 뷰모델의 UnlockCommand 를 그대로 연결한다.
/// </summary>
public partial class AdminPinCodeLockView : UserControl
{
    public AdminPinCodeLockView()
    {
        InitializeComponent();

        // 입력 칸이 활성화되는 순간 화면에 보이고 있으면 포커스를 준다.
        PinCodeBox.IsEnabledChanged += (_, e) =>
        {
            // Focus is given only on the transition to enabled while the control is shown.
            // Enabling the box while it is hidden does not take focus.
            if (e.NewValue is true && IsVisible)
                PinCodeBox.Focus();
        };
    }

    private void PinCodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;

        // The Enter key is only handled when the DataContext is the PIN view model. Otherwise
        // Enter is left unhandled for other handlers.
        if (DataContext is not EnterAdminPinCodeVM vm) return;
        if (vm.UnlockCommand.CanExecute(null))
            vm.UnlockCommand.Execute(null);

        // Enter is marked handled even when the command cannot execute, so the key does not reach
        // parent elements.
        e.Handled = true;
    }
}
