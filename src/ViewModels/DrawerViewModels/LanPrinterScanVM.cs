/*
 * Drives a printer-picker dialog that calls PrinterDiscoveryService to probe port 9100 and lists
 * the returned addresses. The chosen address goes to the callback given at construction. Each scan
 * cancels any running one through the shared _scanCts. Selecting an address or closing the dialog
 * also cancels the scan.
 */
using System.Collections.ObjectModel;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class LanPrinterScanVM : ObservableObject
{
  private readonly Action<string> _onSelected;
  private CancellationTokenSource? _scanCts;

  public ObservableCollection<string> Printers { get; } = new();

  [ObservableProperty]
  private bool showDialog;

  [ObservableProperty]
  private bool isScanning;

  [ObservableProperty]
  private string emptyMessage = string.Empty;

  public LanPrinterScanVM(Action<string> onSelected)
  {
    _onSelected = onSelected;
  }

  [RelayCommand]
  private async Task OpenAsync()
  {
    ShowDialog = true;
    await ScanAsync();
  }

  [RelayCommand]
  private async Task ScanAsync()
  {
    // Cancel the previous scan and record this one as current, so the finally block can tell
    // whether it was superseded.
    _scanCts?.Cancel();
    var cts = new CancellationTokenSource();
    _scanCts = cts;

    Printers.Clear();
    EmptyMessage = string.Empty;
    IsScanning = true;

    try
    {
      var results = await PrinterDiscoveryService.ScanNetworkPrintersAsync(
        port: 9100,
        probeTimeoutMs: 800,
        maxConcurrency: 48,
        cancellationToken: cts.Token
      );

      // A newer scan or Close may have cancelled this one during the await, so its results are
      // dropped to keep them out of the newer list.
      if (cts.IsCancellationRequested) return;

      foreach (var ip in results)
        Printers.Add(ip);

      if (Printers.Count == 0)
        EmptyMessage =
          "Không tìm thấy máy in Wifi/LAN nào cùng mạng (cổng 9100). " +
          "Hãy kiểm tra máy in đã bật và máy tính đang kết nối cùng mạng Wifi/LAN với máy in.";
    }
    catch (OperationCanceledException)
    {
      // scan was cancelled; ignore
    }
    catch (Exception)
    {
      EmptyMessage = "Không thể quét mạng LAN, vui lòng thử lại.";
    }
    finally
    {
      // Only the current scan clears IsScanning, so a superseded scan finishing late cannot mark
      // the newer scan as done.
      if (ReferenceEquals(_scanCts, cts))
      {
        IsScanning = false;
        _scanCts = null;
      }

      cts.Dispose();
    }
  }

  [RelayCommand]
  private void Select(string ip)
  {
    // A blank address is ignored and the dialog stays open.
    if (string.IsNullOrWhiteSpace(ip)) return;
    _onSelected(ip);
    Close();
  }

  [RelayCommand]
  private void Close()
  {
    _scanCts?.Cancel();
    ShowDialog = false;
    IsScanning = false;
  }
}
