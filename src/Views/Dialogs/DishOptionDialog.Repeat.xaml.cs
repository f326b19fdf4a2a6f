/*
 * Code-behind for the dish option dialog. Cancel and Confirm close the enclosing DialogHost with
 * false or true, which is the result the caller checks as a bool. The other handlers filter typed
 * input and forward comment, price and option actions to DishOptionDialogVM when it is the
 * DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.Models;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs
{
    public partial class DishOptionDialog : UserControl
    {
        public DishOptionDialog()
        {
            InitializeComponent();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(false, this);
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(true, this);
        }

        private void SaveCommentButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is DishOptionDialogVM vm)
            {
                vm.SaveComment();
            }
        }

        private void QuantityTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Typed text that does not parse as an integer is rejected.
            if (!int.TryParse(e.Text, out _))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Phiên bản 1.3.2: cho phép bấm vào cả dòng (nhãn + 2 nút) để chọn option —
        /// trước đây chỉ trong vùng 2 nút (180×40) mới chọn được. Vẫn nhả input qua
        /// DragMove approach → phải manually re-enter pipeline ở đây.
        /// </summary>
        private void OptionRowBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement element) return;
            if (element.DataContext is not RestoDishOption option) return;
            if (DataContext is not DishOptionDialogVM vm) return;

            // Marking the event handled keeps the buttons inside the row from toggling the option
            // a second time.
            vm.ToggleOneCommand?.Execute(option);
            e.Handled = true;
        }

        private void PriceTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                // One invalid character rejects the whole input.
                if (!CharValidationHelper.IsValidMoneyChar(c)) { e.Handled = true; return; }
            }
        }

        private void PriceTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The typed price is sent to the view model only when the box loses focus.
            if (DataContext is DishOptionDialogVM vm)
                vm.CommitPrice();
        }
    }
}
