/*
 * A window that edits a shift through the ShiftEditorDialogVM given to its constructor. Dragging
 * the header moves the window. Time boxes accept only digits, '.', ':', 'H' and 'h', and the view
 * model formats the inputs when a box loses focus or Tab is pressed. The view model's RequestClose
 * sets DialogResult, which closes the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs
{
    public partial class ShiftEditorWindow : Window
    {
        public ShiftEditorWindow(ShiftEditorDialogVM viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
            viewModel.RequestClose += OnRequestClose;
            // Detaching on Closed stops the view model from reaching this window after it has
            // closed.
            Closed += (_, _) => viewModel.RequestClose -= OnRequestClose;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void TimeBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => char.IsDigit(c) || c is '.' or ':' or 'H' or 'h');
        }

        private void TimeBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (DataContext as ShiftEditorDialogVM)?.FormatInputs();
        }

        private void TimeBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
                (DataContext as ShiftEditorDialogVM)?.FormatInputs();
        }

        private void OnRequestClose(bool saved)
        {
            // DialogResult is set only while the window is visible, because setting it on a window
            // that isn't showing isn't valid.
            if (IsVisible)
                DialogResult = saved;
        }
    }
}
