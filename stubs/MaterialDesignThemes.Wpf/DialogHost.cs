// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf;

public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

/// <summary>Passed to the closing handler given to <see cref="DialogHost.Show(object, object?, DialogClosingEventHandler?)"/>; <see cref="Cancel"/> keeps the dialog open.</summary>
public class DialogClosingEventArgs : EventArgs
{
    public bool IsCancelled { get; private set; }

    public void Cancel() => IsCancelled = true;
}

/// <summary>
/// The command that closes a dialog with its parameter. Routed from a target (or the focused
/// element) to the nearest open <see cref="DialogHost"/>; called from code with no host on the
/// route, it closes the dialog opened last.
/// </summary>
public sealed class DialogCloseCommand : RoutedCommand
{
    internal DialogCloseCommand() : base("CloseDialog", typeof(DialogHost)) { }

    public new void Execute(object? parameter, IInputElement? target)
    {
        if (CanExecute(parameter, target)) base.Execute(parameter, target);
        else DialogHost.CloseLastOpened(parameter);
    }
}

/// <summary>
/// Shows one dialog at a time over its own content. Hosts are found by <see cref="Identifier"/>
/// among those loaded; <see cref="Show(object, object?, DialogClosingEventHandler?)"/> completes
/// with the parameter the dialog is closed with.
/// </summary>
[TemplatePart(Name = DialogPresenterPartName, Type = typeof(ContentPresenter))]
public class DialogHost : ContentControl
{
    private const string DialogPresenterPartName = "PART_DialogPresenter";

    private static readonly List<DialogHost> LoadedHosts = new();
    // Open hosts, the last opened at the end.
    private static readonly List<DialogHost> OpenHosts = new();

    private TaskCompletionSource<object?>? _session;
    private DialogClosingEventHandler? _closingHandler;
    private bool _closing;
    private ContentPresenter? _dialogPresenter;

    public static DialogCloseCommand CloseDialogCommand { get; } = new();

    public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        nameof(Identifier), typeof(object), typeof(DialogHost));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(DialogHost),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

    public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
        nameof(DialogContent), typeof(object), typeof(DialogHost));

    static DialogHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
    }

    public DialogHost()
    {
        Loaded += (_, _) => { lock (LoadedHosts) if (!LoadedHosts.Contains(this)) LoadedHosts.Add(this); };
        Unloaded += (_, _) => { lock (LoadedHosts) LoadedHosts.Remove(this); };
        CommandBindings.Add(new CommandBinding(CloseDialogCommand,
            (_, e) => { CloseDialog(e.Parameter); e.Handled = true; },
            (_, e) => { e.CanExecute = IsOpen; e.Handled = IsOpen; }));
    }

    public object? Identifier
    {
        get => GetValue(IdentifierProperty);
        set => SetValue(IdentifierProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    public object? DialogContent
    {
        get => GetValue(DialogContentProperty);
        set => SetValue(DialogContentProperty, value);
    }

    public static Task<object?> Show(object content) => Show(content, null, null);

    public static Task<object?> Show(object content, object? dialogIdentifier) => Show(content, dialogIdentifier, null);

    public static Task<object?> Show(object content, object? dialogIdentifier, DialogClosingEventHandler? closingEventHandler)
    {
        ArgumentNullException.ThrowIfNull(content);
        var host = Find(dialogIdentifier);
        return host.Dispatcher.CheckAccess()
            ? host.Open(content, closingEventHandler)
            : host.Dispatcher.Invoke(() => host.Open(content, closingEventHandler));
    }

    /// <summary>Closes the dialog of the host with this identifier, with no parameter; nothing happens if it is not open.</summary>
    public static void Close(object? dialogIdentifier)
    {
        var host = Find(dialogIdentifier);
        host.Dispatcher.Invoke(() => host.CloseDialog(null));
    }

    /// <summary>Whether the host with this identifier shows a dialog; false when no such host is loaded.</summary>
    public static bool IsDialogOpen(object? dialogIdentifier)
    {
        DialogHost host;
        try { host = Find(dialogIdentifier); }
        catch (InvalidOperationException) { return false; }
        return host.Dispatcher.CheckAccess() ? host.IsOpen : host.Dispatcher.Invoke(() => host.IsOpen);
    }

    internal static void CloseLastOpened(object? parameter)
    {
        DialogHost? host;
        lock (OpenHosts) host = OpenHosts.LastOrDefault();
        host?.Dispatcher.Invoke(() => host.CloseDialog(parameter));
    }

    private static DialogHost Find(object? identifier)
    {
        List<DialogHost> loaded;
        lock (LoadedHosts) loaded = LoadedHosts.ToList();
        if (loaded.Count == 0)
            throw new InvalidOperationException("No loaded DialogHost instances.");
        var candidates = identifier == null
            ? loaded
            : loaded.Where(h => Equals(h.Dispatcher.CheckAccess() ? h.Identifier : h.Dispatcher.Invoke(() => h.Identifier), identifier)).ToList();
        return candidates.Count switch
        {
            0 => throw new InvalidOperationException($"No loaded DialogHost has an Identifier matching '{identifier}'."),
            1 => candidates[0],
            _ => throw new InvalidOperationException("Multiple viable DialogHosts: give each a unique Identifier and pass it.")
        };
    }

    private Task<object?> Open(object content, DialogClosingEventHandler? closingHandler)
    {
        if (IsOpen)
            throw new InvalidOperationException("DialogHost is already open.");
        _session = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _closingHandler = closingHandler;
        var task = _session.Task;
        DialogContent = content;
        SetCurrentValue(IsOpenProperty, true);
        return task;
    }

    /// <summary>Asks the closing handler, then closes and completes the session with the parameter.</summary>
    private void CloseDialog(object? parameter)
    {
        if (!IsOpen || _closing) return;
        var args = new DialogClosingEventArgs();
        _closingHandler?.Invoke(this, args);
        if (args.IsCancelled) return;

        var session = _session;
        _session = null;
        _closingHandler = null;
        _closing = true;
        try { SetCurrentValue(IsOpenProperty, false); }
        finally { _closing = false; }
        DialogContent = null;
        session?.TrySetResult(parameter);
    }

    private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var host = (DialogHost)d;
        if ((bool)e.NewValue)
        {
            lock (OpenHosts) { OpenHosts.Remove(host); OpenHosts.Add(host); }
            // Focus moves into the dialog, so its CloseDialogCommand routes to this host.
            host.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                host._dialogPresenter?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
            return;
        }

        lock (OpenHosts) OpenHosts.Remove(host);
        // Set to false from outside (a binding): that is a close with no parameter, which the
        // closing handler may refuse.
        if (!host._closing && host._session != null)
        {
            var args = new DialogClosingEventArgs();
            host._closingHandler?.Invoke(host, args);
            if (args.IsCancelled)
            {
                host.Dispatcher.BeginInvoke(() => host.SetCurrentValue(IsOpenProperty, true));
                return;
            }
            var session = host._session;
            host._session = null;
            host._closingHandler = null;
            host.DialogContent = null;
            session.TrySetResult(null);
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _dialogPresenter = GetTemplateChild(DialogPresenterPartName) as ContentPresenter;
    }
}
