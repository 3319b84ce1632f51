/*
 * Delivers progress reports to a handler on the dispatcher's thread, coalescing bursts from other
 * threads so only the newest value reaches the handler.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Threading;


namespace Arena.Launcher.App;

public sealed class UiProgress<T>(Dispatcher dispatcher, Action<T> handler) : IProgress<T> where T : class
{
    private readonly Dispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    private readonly Action<T> _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    private T? _latest;
    private int _scheduled;
    private int _offUiThread;

    public int ReportsOffUiThread => Volatile.Read(ref _offUiThread);

    public void Report(T value)
    {
        Volatile.Write(ref _latest, value);
        if (_dispatcher.CheckAccess())
        {
            Drain();
            return;
        }
        Interlocked.Increment(ref _offUiThread);
        // Only the first report since the last drain posts a drain; later reports just overwrite
        // _latest.
        if (Interlocked.Exchange(ref _scheduled, 1) == 0)
            _dispatcher.Post(Drain, DispatcherPriority.Background);
    }

    private void Drain()
    {
        // The flag is cleared before the value is taken, so a report arriving during the handler
        // posts a new drain instead of being lost.
        Volatile.Write(ref _scheduled, 0);
        T? latest = Interlocked.Exchange(ref _latest, null);
        if (latest is not null)
            _handler(latest);
    }
}
