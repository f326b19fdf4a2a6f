using System.Windows.Controls;

namespace Ralvelia.Views.Components.Crm;

/// <summary>
/// Ví tích điểm của một khách (DataContext = LoyaltyWalletPanelVM): thẻ hạng, tiến độ lên hạng,
/// lịch sử điểm.
/// </summary>
public partial class LoyaltyWalletPanel : UserControl
{
    public LoyaltyWalletPanel()
    {
        InitializeComponent();
    }
}
