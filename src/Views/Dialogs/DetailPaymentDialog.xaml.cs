using System.Windows.Controls;

namespace Ralvelia.Views.Dialogs;

/// <summary>
/// Interaction logic for DetailPaymentDialog.xaml
/// </summary>
public partial class DetailPaymentDialog : UserControl
{
    /// <summary>
    /// Shows the layout only; there is no logic behind it.
    /// </summary>
    public DetailPaymentDialog()
    {
        InitializeComponent();
    }
}
