/*
 * A picker that closes the enclosing MaterialDesign DialogHost with a result. The three material
 * options return "raw", "conversion" or "cook", and the close button returns null.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Dialogs;

public partial class TonKhoPickerDialog : UserControl
{
    public TonKhoPickerDialog()
    {
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing this as the target lets the routed command reach the DialogHost above this
        // control; the parameter becomes the dialog's result.
        DialogHost.CloseDialogCommand.Execute(null, this);
    }

    private void RawMaterial_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DialogHost.CloseDialogCommand.Execute("raw", this);
    }

    private void ConversionMaterial_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DialogHost.CloseDialogCommand.Execute("conversion", this);
    }

    private void CookMaterial_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DialogHost.CloseDialogCommand.Execute("cook", this);
    }
}
