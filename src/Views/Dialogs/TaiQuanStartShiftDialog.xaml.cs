/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace Ralvelia.Views.Dialogs;

public partial class TaiQuanStartShiftDialog : UserControl
{
    public TaiQuanStartShiftDialog()
    {
        InitializeComponent();
    }
}
