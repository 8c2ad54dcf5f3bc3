namespace CaltaVia;

/// <summary>
/// Runs the printer queries (listing queues, inspecting one, reading the profile) off the UI
/// thread, one at a time: print spooler calls can block for seconds, and overlapping ones from
/// repeated clicks would only queue up inside the spooler.
/// </summary>
internal sealed class SmartPrintManagementQueries
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    internal async Task<T> RunAsync<T>(Func<T> query)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(query).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
