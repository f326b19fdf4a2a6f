/*
 * WPF user control whose constructor only builds the visual content defined by its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Dialogs;

public partial class UpdatePaymentMethodForRestoOrderDialog : UserControl
{
    public UpdatePaymentMethodForRestoOrderDialog()
    {
        InitializeComponent();
    }
}
