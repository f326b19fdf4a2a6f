/*
 * Code-behind user control whose constructor only loads the content defined in its XAML markup.
 */
using System.Windows.Controls;

namespace Ralvelia.Views.Dialogs
{
    public partial class CashTopupDialog : UserControl
    {
        public CashTopupDialog()
        {
            InitializeComponent();
        }
    }
}
