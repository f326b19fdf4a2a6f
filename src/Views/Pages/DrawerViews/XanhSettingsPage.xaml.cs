/*
 * A drawer page for a connection flow whose OTP step uses four one-digit text boxes that together
 * form the view model's Otp string. The key, text and paste handlers keep the boxes to digits,
 * move focus between boxes and copy the joined text into Otp. _otpSuppress makes TextChanged
 * ignore the changes these handlers make themselves. A change to IsOtpStep clears the boxes, and a
 * scroll request from the view model brings the guide section into view. The view-model
 * subscriptions are removed on Unloaded and added again on Loaded, which also wires the paste
 * handlers once and then awaits InitializeAsync.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews;

public partial class XanhSettingsPage
    : UserControl, Navigation.IComponentHeaderConfig, Navigation.IComponentBottomTabConfig, Navigation.IInterceptDrawerBack
{
    private readonly XanhSettingsVM _viewModel;
    /// <summary>
    /// Array position is the digit position that every handler relies on. The array is null until
    /// the first Loaded.
    /// </summary>
    private TextBox[]? _otpBoxes;
    /// <summary>
    /// While set, TextChanged returns at once, so text and focus changes made in code do not
    /// trigger another redistribution.
    /// </summary>
    private bool _otpSuppress;
    /// <summary>
    /// Guards the one-time AddHandler calls; repeating them on each Loaded would attach duplicate
    /// paste handlers.
    /// </summary>
    private bool _otpBoxesWired;

    public bool ShowHeader => true;
    public string HeaderTitle => "Kết nối Xanh Merchant";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;
    public bool TryHandleDrawerBack() => _viewModel.TryInterceptBackToStep1();

    public XanhSettingsPage(XanhSettingsVM viewModel)
    {
        InitializeComponent();

        _viewModel = viewModel;
        DataContext = viewModel;
        _viewModel.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Handlers are removed on unload and added again in OnLoaded.
        _viewModel.ScrollToGuideSectionRequested -= OnScrollToGuideSectionRequested;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(XanhSettingsVM.IsOtpStep))
        {
            return;
        }

        if (_viewModel.IsOtpStep)
        {
            // Both branches are queued on the dispatcher instead of running inside the property
            // notification. Entering the step uses Input priority and focuses the first box;
            // leaving it uses the lower ContextIdle priority and only clears.
            _ = Dispatcher.BeginInvoke(new Action(() => ClearOtpFields(focusFirst: true)), System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            _ = Dispatcher.BeginInvoke(new Action(() => ClearOtpFields(focusFirst: false)), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void OnScrollToGuideSectionRequested()
    {
        // ContextIdle lets pending layout finish before the scroll is attempted.
        _ = Dispatcher.BeginInvoke(new Action(ScrollGuideIntoView), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ScrollGuideIntoView()
    {
        // Forces an up-to-date layout so BringIntoView works from current positions.
        MainScrollViewer?.UpdateLayout();
        GuideSectionBorder?.BringIntoView();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (!_otpBoxesWired)
        {
            _otpBoxes = new[] { OtpBox0, OtpBox1, OtpBox2, OtpBox3 };
            foreach (TextBox box in _otpBoxes)
            {
                // handledEventsToo makes the handler run even when the TextBox has already marked
                // the paste as handled.
                box.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(OtpBox_Pasting), handledEventsToo: true);
            }

            _otpBoxesWired = true;
        }

        // Removing before adding keeps exactly one subscription from this page, because the
        // constructor already subscribed and Loaded can fire more than once.
        _viewModel.ScrollToGuideSectionRequested -= OnScrollToGuideSectionRequested;
        _viewModel.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        await _viewModel.InitializeAsync();
    }

    private void OtpBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Length == 0)
        {
            return;
        }

        // The whole input is rejected if any character is not a digit. For example, "5" passes but
        // "5a" is blocked.
        e.Handled = e.Text.Any(c => c is < '0' or > '9');
    }

    /// <summary>
    /// Backspace in an empty box, other than the first, moves focus to the previous box and selects
    /// its text. Because the key is marked handled, nothing is deleted, and the next digit typed
    /// replaces that selection.
    /// </summary>
    private void OtpBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Back)
        {
            return;
        }

        if (sender is not TextBox box)
        {
            return;
        }

        int index = Array.IndexOf(_otpBoxes!, box);
        // For the first box, or a box not in the array, the normal Backspace behaviour applies.
        if (index <= 0)
        {
            return;
        }

        if (!string.IsNullOrEmpty(box.Text))
        {
            return;
        }

        _otpSuppress = true;
        try
        {
            _otpBoxes![index - 1].Focus();
            _otpBoxes[index - 1].SelectAll();
        }
        finally
        {
            _otpSuppress = false;
        }

        e.Handled = true;
    }

    private void OtpBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_otpSuppress)
        {
            return;
        }

        if (sender is not TextBox box)
        {
            return;
        }

        int index = Array.IndexOf(_otpBoxes!, box);
        if (index < 0)
        {
            return;
        }

        string t = box.Text ?? string.Empty;
        // More than one character means the box got several digits at once, e.g. typing into a box
        // whose text wasn't selected; the text is spread from this box onward, keeping the earlier
        // boxes and any later box it does not reach, with focus on the box after the last digit,
        // capped at the last box.
        if (t.Length > 1)
        {
            // Worked example: the boxes hold "1","2","","" and box 1 receives "27". Then typed is
            // "1"+"27" = "127", the tail skips Max(3, 2) = 3 boxes and adds "", and the boxes
            // become 1, 2, 7 and empty, with focus on box 3.
            string typed = string.Concat(_otpBoxes!.Take(index).Select(b => b.Text))
                + new string(t.Where(c => c is >= '0' and <= '9').ToArray());
            string digitsOnly = typed + string.Concat(_otpBoxes.Skip(Math.Max(typed.Length, index + 1)).Select(b => b.Text));
            ApplyOtpDigits(digitsOnly, focusIndexAfter: typed.Length == 0 ? 0 : Math.Min(typed.Length, 3));
            return;
        }

        // A single digit in boxes 0 to 2 moves focus to the next box; in the last box focus stays
        // put.
        if (t.Length == 1 && t[0] >= '0' && t[0] <= '9' && index < 3)
        {
            _otpSuppress = true;
            try
            {
                _otpBoxes![index + 1].Focus();
            }
            finally
            {
                _otpSuppress = false;
            }
        }
        else if (string.IsNullOrEmpty(t) && index > 0 && box.IsKeyboardFocused)
        {
            _otpSuppress = true;
            try
            {
                _otpBoxes![index - 1].Focus();
            }
            finally
            {
                _otpSuppress = false;
            }
        }

        // Every unsuppressed edit that reaches this point copies the boxes into the view model,
        // including single-character text that is not a digit.
        SyncOtpToVm();
    }

    private void OtpBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // Cancelling stops the raw clipboard text from landing in one box. Its digits are instead
        // spread from box 0, whichever box received the paste; for example, "12-34" fills 1, 2, 3,
        // 4.
        e.CancelCommand();
        IDataObject? dataObject = e.DataObject;
        if (dataObject is null || !dataObject.GetDataPresent(DataFormats.Text))
        {
            return;
        }

        string raw = dataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        ApplyOtpDigits(new string(raw.Where(c => c is >= '0' and <= '9').ToArray()), null);
        e.Handled = true;
    }

    private void ApplyOtpDigits(string digits, int? focusIndexAfter)
    {
        // An empty digit string, such as a paste with no digits, clears every box and focuses the
        // first.
        if (string.IsNullOrEmpty(digits))
        {
            ClearOtpFields(focusFirst: true);
            return;
        }

        // Only the first four digits are used, so "123456" fills 1, 2, 3, 4.
        int maxDigits = digits.Length > 4 ? 4 : digits.Length;

        _otpSuppress = true;
        try
        {
            for (int i = 0; i < 4; i++)
            {
                _otpBoxes![i].Text = i < maxDigits ? digits[i].ToString() : string.Empty;
            }

            // When no focus index is given, focus goes to the box after the last digit, capped at
            // index 3. For example, two digits focus box 2 and four digits focus box 3.
            int focusIndex = focusIndexAfter ?? (maxDigits > 0 ? Math.Min(maxDigits, 3) : 0);
            if (focusIndex >= 0 && focusIndex < 4)
            {
                _otpBoxes![focusIndex].Focus();
                _otpBoxes[focusIndex].SelectAll();
            }
        }
        finally
        {
            _otpSuppress = false;
        }

        // Runs after the flag is lowered, because the TextChanged events raised by the writes
        // above were ignored.
        SyncOtpToVm();
    }

    private void ClearOtpFields(bool focusFirst)
    {
        // Before the first Loaded there are no boxes to clear, so only the view model value is
        // reset.
        if (_otpBoxes is null || !_otpBoxesWired)
        {
            _viewModel.Otp = string.Empty;
            return;
        }

        _otpSuppress = true;
        try
        {
            foreach (TextBox box in _otpBoxes)
            {
                box.Clear();
            }
        }
        finally
        {
            _otpSuppress = false;
        }

        _viewModel.Otp = string.Empty;

        if (focusFirst)
        {
            OtpBox0?.Focus();
        }
    }

    private void SyncOtpToVm()
    {
        if (!_otpBoxesWired || _otpBoxes is null)
        {
            return;
        }

        // Empty boxes add nothing to the joined string, so boxes "1","","3","" produce "13".
        _viewModel.Otp = string.Concat(
            _otpBoxes.Select(t => t.Text));
    }
}
