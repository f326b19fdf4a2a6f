/*
 * Hosts a `DisposalDialogVM`. It limits the quantity box, on both typing and pasting, to digits
 * with at most one `.` or `,` separator. When the mode changes to Partial and the quantity is
 * blank, it moves focus to the box. It closes with true only when `TrySave` succeeds, and it
 * detaches from the view model when closed.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Views.Dialogs;

public partial class DisposalWindow : Window
{
    /// <summary>
    /// Tested against the whole prospective text: "", "12", "1.5", "1,5", ".5" and "3." match,
    /// while "1.2.3" and "1a" do not.
    /// </summary>
    private static readonly Regex QuantityPattern = new("^\\d*[.,]?\\d*$", RegexOptions.Compiled);

    public DisposalDialogVM ViewModel { get; }

    public DisposalWindow(DisposalDialogVM viewModel)
    {
        ViewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        // Removed in `OnClosed`, so the view model does not keep a closed window alive.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        Utils.DialogWindowPlacement.Attach(this);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DisposalDialogVM.Mode) &&
            ViewModel.Mode == Utils.DisposalMode.Partial &&
            string.IsNullOrWhiteSpace(ViewModel.QuantityText))
        {
            // Queued on the dispatcher rather than called directly, so focus moves after the
            // current property-change handling finishes.
            Dispatcher.BeginInvoke(() => QuantityBox.Focus(), DispatcherPriority.Input);
        }
    }

    private void QuantityBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        // Builds the text as it would look after the input replaces the selection. With "1.5" and
        // the caret at the end, typing "," gives "1.5,", which fails the pattern, so `Handled`
        // blocks the keystroke.
        var candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, e.Text);
        e.Handled = !QuantityPattern.IsMatch(candidate);
    }

    private void QuantityBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox ||
            e.DataObject.GetData(DataFormats.UnicodeText) is not string pasteText)
        {
            // Cancels pastes that have no Unicode text, as well as any sender that is not a
            // `TextBox`.
            e.CancelCommand();
            return;
        }

        var candidate = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength)
            .Insert(textBox.SelectionStart, pasteText.Trim());
        if (!QuantityPattern.IsMatch(candidate))
            e.CancelCommand();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // When `TrySave` returns false the window stays open.
        if (!ViewModel.TrySave())
            return;

        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        base.OnClosed(e);
    }
}
