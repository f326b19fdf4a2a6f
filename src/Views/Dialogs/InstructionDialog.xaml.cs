/*
 * A window whose OK button plays the FadeOutAnimation resource and closes only after that
 * animation completes.
 */
using System.Windows;

namespace Ralvelia.Views.Dialogs;

public partial class InstructionDialog : Window
{
    private bool _isClosing = false;

    public InstructionDialog()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeat clicks during the fade are ignored; otherwise each would add another Close
        // handler and restart the storyboard.
        if (_isClosing) return;
        _isClosing = true;

        // Play the fade-out before actually closing
        var storyboard = (System.Windows.Media.Animation.Storyboard)Resources["FadeOutAnimation"];
        storyboard.Completed += (_, __) => Close();
        storyboard.Begin(this);
    }
}
