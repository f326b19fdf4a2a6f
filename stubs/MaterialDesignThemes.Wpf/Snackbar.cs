// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

public interface ISnackbarMessageQueue
{
    /// <summary>Queues a message for the Snackbar showing this queue. Safe from any thread.</summary>
    void Enqueue(object content);
}

/// <summary>
/// Messages shown one after another, each for the queue's duration, on the loaded
/// <see cref="Snackbar"/> whose MessageQueue is this queue (the one attached last). Messages wait
/// while no Snackbar is attached.
/// </summary>
public class SnackbarMessageQueue : ISnackbarMessageQueue
{
    private static readonly TimeSpan GapBetweenMessages = TimeSpan.FromMilliseconds(200);

    private readonly object _lock = new();
    private readonly Queue<object> _pending = new();
    private readonly List<Snackbar> _snackbars = new();
    private readonly TimeSpan _messageDuration;
    private bool _pumping;

    public SnackbarMessageQueue(TimeSpan messageDuration) => _messageDuration = messageDuration;

    public void Enqueue(object content)
    {
        ArgumentNullException.ThrowIfNull(content);
        lock (_lock)
        {
            _pending.Enqueue(content);
            StartPumpIfIdle();
        }
    }

    internal void Attach(Snackbar snackbar)
    {
        lock (_lock)
        {
            _snackbars.Remove(snackbar);
            _snackbars.Add(snackbar);
            StartPumpIfIdle();
        }
    }

    internal void Detach(Snackbar snackbar)
    {
        lock (_lock) _snackbars.Remove(snackbar);
    }

    private void StartPumpIfIdle()
    {
        if (_pumping || _pending.Count == 0 || _snackbars.Count == 0) return;
        _pumping = true;
        _ = Task.Run(PumpAsync);
    }

    private async Task PumpAsync()
    {
        while (true)
        {
            Snackbar target;
            object message;
            lock (_lock)
            {
                if (_pending.Count == 0 || _snackbars.Count == 0)
                {
                    _pumping = false;
                    return;
                }
                target = _snackbars[^1];
                message = _pending.Dequeue();
            }

            try
            {
                await target.Dispatcher.InvokeAsync(() => target.ShowMessage(message));
                await Task.Delay(_messageDuration).ConfigureAwait(false);
                await target.Dispatcher.InvokeAsync(target.HideMessage);
                await Task.Delay(GapBetweenMessages).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The Snackbar's dispatcher shut down; its message is dropped.
            }
        }
    }
}

/// <summary>Shows the messages of its <see cref="MessageQueue"/> while loaded.</summary>
public class Snackbar : Control
{
    public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
        nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
        new FrameworkPropertyMetadata(null, OnMessageQueueChanged));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(object), typeof(Snackbar));

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(Snackbar));

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar()
    {
        Loaded += (_, _) => MessageQueue?.Attach(this);
        Unloaded += (_, _) => MessageQueue?.Detach(this);
    }

    public SnackbarMessageQueue? MessageQueue
    {
        get => (SnackbarMessageQueue?)GetValue(MessageQueueProperty);
        set => SetValue(MessageQueueProperty, value);
    }

    /// <summary>The message on show.</summary>
    public object? Message
    {
        get => GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    /// <summary>True while a message is on show.</summary>
    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    internal void ShowMessage(object message)
    {
        SetCurrentValue(MessageProperty, message);
        SetCurrentValue(IsActiveProperty, true);
    }

    internal void HideMessage() => SetCurrentValue(IsActiveProperty, false);

    private static void OnMessageQueueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var snackbar = (Snackbar)d;
        (e.OldValue as SnackbarMessageQueue)?.Detach(snackbar);
        if (snackbar.IsLoaded) (e.NewValue as SnackbarMessageQueue)?.Attach(snackbar);
    }
}
