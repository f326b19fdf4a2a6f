/*
 * Shows the shared HttpLogger entries in a filtered list and the chosen entry's detail text with
 * in-text search. _filteredLogs mirrors the logger: added entries that pass the filter are
 * appended, a reset clears it, and any change to the filter rebuilds it from the full log. Picking
 * an entry loads its detail text; the detail search counts case-insensitive matches, and Prev/Next
 * move a zero-based index that wraps around, selecting one match at a time. Closing only hides the
 * window and unsubscribes, and showing it again resubscribes and rebuilds the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Models;
using Ralvelia.Services;

namespace Ralvelia.Views;

public partial class DebugHttpLogWindow : Window
{
    /// <summary>
    /// Filtered subset of HttpLogger.Instance.Logs bound to the list, kept in logger order.
    /// </summary>
    private ObservableCollection<HttpLogEntry> _filteredLogs;
    private bool _autoScroll = true;
    /// <summary>
    /// Detail text as loaded; searches run against it and the text box is reset to it before each
    /// highlight.
    /// </summary>
    private string _currentDetailsText = "";
    /// <summary>
    /// Zero-based index of the selected match, -1 when none; _totalMatches is its upper bound for
    /// wrapping.
    /// </summary>
    private int _currentMatchIndex = -1;
    private int _totalMatches = 0;

    public DebugHttpLogWindow()
    {
        InitializeComponent();
        _filteredLogs = new ObservableCollection<HttpLogEntry>();

        // Bind list to the filtered logs
        lstRequests.ItemsSource = _filteredLogs;

        // Subscribe to collection changes
        HttpLogger.Instance.Logs.CollectionChanged += Logs_CollectionChanged;
        // Needed because OnClosing unsubscribes; this handler restores the subscription when the
        // window reappears.
        IsVisibleChanged += DebugHttpLogWindow_IsVisibleChanged;

        // Load existing logs
        foreach (var log in HttpLogger.Instance.Logs)
        {
            _filteredLogs.Add(log);
        }

        UpdateLogCount();
    }

    /// <summary>
    /// Handles only Add and Reset; other actions leave _filteredLogs untouched until the next
    /// filter rebuild.
    /// </summary>
    private void Logs_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            foreach (HttpLogEntry log in e.NewItems)
            {
                if (MatchesFilter(log))
                {
                    _filteredLogs.Add(log);

                    // Auto-scroll to the newest item when it arrives
                    if (_autoScroll && lstRequests.Items.Count > 0)
                    {
                        // The last list item is the entry just appended.
                        lstRequests.ScrollIntoView(lstRequests.Items[lstRequests.Items.Count - 1]);
                    }
                }
            }

            UpdateLogCount();
            UpdateStatus($"New request captured at {DateTime.Now:HH:mm:ss}");
        }
        else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            _filteredLogs.Clear();
            UpdateLogCount();
            UpdateStatus("Logs cleared");
        }
    }

    /// <summary>
    /// Empty or whitespace search matches everything. Both sides are lowercased, so "Get" matches
    /// method "GET"; a null request or response body counts as no match.
    /// </summary>
    private bool MatchesFilter(HttpLogEntry log)
    {
        if (string.IsNullOrWhiteSpace(txtSearch.Text))
            return true;

        var searchText = txtSearch.Text.ToLower();
        return log.Url.ToLower().Contains(searchText) ||
               log.Method.ToLower().Contains(searchText) ||
               (log.ResponseBody?.ToLower().Contains(searchText) ?? false) ||
               (log.RequestBody?.ToLower().Contains(searchText) ?? false);
    }

    /// <summary>
    /// Rebuilds from the full log, so both narrowing and widening the filter work; IsVisibleChanged
    /// also calls it with null args.
    /// </summary>
    private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filteredLogs.Clear();

        foreach (var log in HttpLogger.Instance.Logs)
        {
            if (MatchesFilter(log))
            {
                _filteredLogs.Add(log);
            }
        }

        UpdateLogCount();
    }

    private void lstRequests_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (lstRequests.SelectedItem is HttpLogEntry selectedLog)
        {
            _currentDetailsText = selectedLog.DetailText ?? "";
            txtDetails.Text = _currentDetailsText ?? "";
            UpdateStatus($"Viewing request to {selectedLog.Url}");

            // Reset search
            txtDetailsSearch.Text = "";
            _currentMatchIndex = -1;
            _totalMatches = 0;
        }
        else
        {
            // With no selection, the placeholder becomes the text that the detail search runs
            // against.
            _currentDetailsText = "Select a request to view details...";
            txtDetails.Text = _currentDetailsText;
        }
    }

    private void txtDetailsSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        string searchText = txtDetailsSearch.Text;
        if (string.IsNullOrWhiteSpace(searchText))
        {
            txtDetails.Text = _currentDetailsText ?? "";
            btnPrevMatch.IsEnabled = false;
            btnNextMatch.IsEnabled = false;
            _currentMatchIndex = -1;
            _totalMatches = 0;
            return;
        }

        // Count matches
        _totalMatches = CountOccurrences(_currentDetailsText ?? "", searchText);
        if (_totalMatches == 0)
        {
            txtDetails.Text = _currentDetailsText ?? "";
            btnPrevMatch.IsEnabled = false;
            btnNextMatch.IsEnabled = false;
            _currentMatchIndex = -1;
            return;
        }

        // Reset to first match
        _currentMatchIndex = 0;

        // Highlight and scroll to matches
        HighlightSearchMatches(searchText);
        // A single match has nowhere to move, so Prev/Next are enabled only for two or more.
        btnPrevMatch.IsEnabled = _totalMatches > 1;
        btnNextMatch.IsEnabled = _totalMatches > 1;
    }

    private void btnPrevMatch_Click(object sender, RoutedEventArgs e)
    {
        if (_totalMatches > 0)
        {
            _currentMatchIndex--;
            // Wraps backwards: with 3 matches, index 0 becomes -1 and then 2.
            if (_currentMatchIndex < 0) _currentMatchIndex = _totalMatches - 1;
            HighlightSearchMatches(txtDetailsSearch.Text);
        }
    }

    private void btnNextMatch_Click(object sender, RoutedEventArgs e)
    {
        if (_totalMatches > 0)
        {
            _currentMatchIndex++;
            // Wraps forwards: with 3 matches, index 2 becomes 3 and then 0.
            if (_currentMatchIndex >= _totalMatches) _currentMatchIndex = 0;
            HighlightSearchMatches(txtDetailsSearch.Text);
        }
    }

    private int CountOccurrences(string text, string searchText)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(searchText))
            return 0;

        int count = 0;
        int index = 0;
        while ((index = text.IndexOf(searchText, index, StringComparison.OrdinalIgnoreCase)) != -1)
        {
            count++;
            // Skipping the whole match makes counts non-overlapping: "aa" in "aaaa" gives 2, not
            // 3.
            index += searchText.Length;
        }
        return count;
    }

    /// <summary>
    /// Resets the text, takes focus so the selection shows, then walks matches until the one at
    /// _currentMatchIndex and selects and scrolls to it.
    /// </summary>
    private void HighlightSearchMatches(string searchText)
    {
        if (string.IsNullOrEmpty(searchText) || string.IsNullOrEmpty(_currentDetailsText))
            return;

        // Reset to original text
        txtDetails.Text = _currentDetailsText ?? "";

        // Find and select the current match only (avoid unnecessary scrolling)
        txtDetails.Focus();

        int matchCount = 0;
        int index = 0;
        while ((index = _currentDetailsText.IndexOf(searchText, index, StringComparison.OrdinalIgnoreCase)) != -1)
        {
            if (matchCount == _currentMatchIndex)
            {
                txtDetails.Select(index, searchText.Length);
                txtDetails.ScrollToLine(GetLineNumber(txtDetails.Text, index));
                break;
            }
            matchCount++;
            index += searchText.Length;
        }

        // Update status
        UpdateStatus($"Match {_currentMatchIndex + 1} of {_totalMatches}");
    }

    /// <summary>
    /// Zero-based line from the count of '\n' before charIndex; in "a\nb\nc", index 4 gives 2, and
    /// an out-of-range index gives 0.
    /// </summary>
    private int GetLineNumber(string text, int charIndex)
    {
        if (charIndex < 0 || charIndex >= text.Length)
            return 0;

        int lineNumber = 0;
        for (int i = 0; i < charIndex; i++)
        {
            if (text[i] == '\n')
                lineNumber++;
        }
        return lineNumber;
    }

    private void btnClear_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Are you sure you want to clear all logs?",
            "Clear Logs",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            // Only the detail pane is cleared here; _filteredLogs changes only through
            // Logs_CollectionChanged or a filter rebuild.
            HttpLogger.Instance.Clear();
            txtDetails.Text = "";
        }
    }

    private void btnToggleAutoScroll_Click(object sender, RoutedEventArgs e)
    {
        _autoScroll = !_autoScroll;
        btnToggleAutoScroll.Content = _autoScroll ? "?? Auto-scroll: ON" : "?? Auto-scroll: OFF";
        // The background switches between two fixed colors for on and off.
        btnToggleAutoScroll.Background = _autoScroll
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 142, 60))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(117, 117, 117));
    }

    private void UpdateLogCount()
    {
        // Counts filtered entries, while UpdateStatus reports the logger's full total.
        txtLogCount.Text = $" ({_filteredLogs.Count} requests)";
    }

    private void UpdateStatus(string message)
    {
        txtStatus.Text = $"{message} | Total: {HttpLogger.Instance.Logs.Count}";
    }

    private void btnCopyCurl_Click(object sender, RoutedEventArgs e)
    {
        // Uses the entry bound to the clicked button; clipboard errors are caught and shown in the
        // status bar.
        if (sender is Button btn && btn.DataContext is HttpLogEntry log)
        {
            try
            {
                System.Windows.Clipboard.SetText(log.GenerateCurlCommand());
                UpdateStatus("Curl command copied to clipboard!");
            }
            catch (Exception ex)
            {
                UpdateStatus("Failed to copy: " + ex.Message);
            }
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Unsubscribe to avoid memory leaks
        HttpLogger.Instance.Logs.CollectionChanged -= Logs_CollectionChanged;

        // Don't actually close, just hide
        e.Cancel = true;
        // Cancelling and hiding keeps this instance for reuse; entries logged while it is hidden
        // are picked up by the rebuild when it is shown again.
        Hide();
    }

    private void DebugHttpLogWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
            return;

        // Re-subscribe when shown again and catch up on entries logged while hidden
        HttpLogger.Instance.Logs.CollectionChanged -= Logs_CollectionChanged;
        HttpLogger.Instance.Logs.CollectionChanged += Logs_CollectionChanged;
        // The null args are never read by the handler.
        txtSearch_TextChanged(txtSearch, null!);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaches again in case the window is really closed.
        HttpLogger.Instance.Logs.CollectionChanged -= Logs_CollectionChanged;
        base.OnClosed(e);
    }
}
