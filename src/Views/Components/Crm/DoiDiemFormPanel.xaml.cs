using System.Windows.Controls;

namespace Ralvelia.Views.Components.Crm;

/// <summary>
/// Biểu mẫu tạo / sửa chương trình đổi điểm trong drawer của trang Chương trình đổi điểm; nó
/// nhận DataContext của trang và hiển thị <c>Editor</c> (DoiDiemFormVM).
/// </summary>
public partial class DoiDiemFormPanel : UserControl
{
    public DoiDiemFormPanel()
    {
        InitializeComponent();
    }
}
