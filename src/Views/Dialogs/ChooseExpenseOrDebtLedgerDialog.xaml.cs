/*
 * Code-behind user control with no logic of its own beyond loading its XAML-defined content.
 */
using System.Windows.Controls;

namespace Ralvelia.Views.Dialogs
{
    public partial class ChooseExpenseOrDebtLedgerDialog : UserControl
    {
        public ChooseExpenseOrDebtLedgerDialog()
        {
            // Loads the XAML and assigns its named elements; without this call, the control stays
            // empty.
            InitializeComponent();
        }
    }
}
