using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Components;

/// <summary>
/// 매출현황 헤더 바.
/// 버튼 클릭은 Root.DataContext 에 바인딩된다.
/// </summary>
public partial class SalesReportHeaderToolbar : UserControl
{
    /// <summary>복사 버튼 표시 여부 (기본 false).</summary>
    public bool ShowCopyButton
    {
        get => (bool)GetValue(ShowCopyButtonProperty);
        set => SetValue(ShowCopyButtonProperty, value);
    }

    /// <summary>
    /// With the default of false, the copy button appears only when a parent sets this explicitly.
    /// </summary>
    public static readonly DependencyProperty ShowCopyButtonProperty =
        DependencyProperty.Register(nameof(ShowCopyButton), typeof(bool), typeof(SalesReportHeaderToolbar),
            new PropertyMetadata(false));

    public SalesReportHeaderToolbar()
    {
        InitializeComponent();
    }
}
