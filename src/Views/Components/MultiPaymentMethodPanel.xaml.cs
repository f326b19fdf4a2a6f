using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralvelia.Views.Components;

public partial class MultiPaymentMethodPanel : UserControl
{
    public MultiPaymentMethodPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 금액 입력 TextBox 가 보이게 되면 TextChanged 를 한 번만 구독하고,
    /// 입력 우선순위로 포커스를 준 뒤 전체 선택한다.
    /// </summary>
    private void AmountEditor_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not TextBox editor) return;
        if (e.NewValue is not true) return;

        // The handler is removed before it is added, so showing the editor repeatedly still leaves
        // exactly one subscription.
        editor.TextChanged -= AmountEditor_TextChanged;
        editor.TextChanged += AmountEditor_TextChanged;
        // Focus and select-all are deferred to Input priority so they run after the visibility
        // change has finished. Calling them immediately could act on an editor that cannot take
        // focus yet.
        editor.Dispatcher.BeginInvoke(() =>
        {
            editor.Focus();
            editor.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AmountEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // 키보드 포커스가 있고 선택 영역이 없으면 커서를 끝으로 보낸다.
        if (sender is TextBox { IsKeyboardFocused: true, SelectionLength: 0 } tb)
        {
            // The caret moves to the end only when nothing is selected. This way the text selected
            // on show stays intact until the user types.
            tb.CaretIndex = tb.Text.Length;
        }
    }

    /// <summary>
    /// 숫자(ASCII 0~9)만 입력을 허용한다.
    /// </summary>
    private void AmountEditor_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        foreach (char c in e.Text)
        {
            // One non-digit character rejects the whole composition, including any digits in it.
            // Pasted text does not raise this event.
            if (!char.IsAsciiDigit(c))
            {
                e.Handled = true;
                break;
            }
        }
    }
}
