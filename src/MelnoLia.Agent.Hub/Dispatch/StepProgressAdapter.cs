/*
 * Turns a handler's reported lines into hub log calls and keeps the step visibly alive while the
 * handler is quiet. Report stamps the time of the latest line and sends it without waiting. A
 * background loop wakes on each timer tick and sends a progress keepalive once that stamp is at
 * least one interval old. The stamp is shared between the two threads through Interlocked.
 * DisposeAsync must run to stop the loop: it cancels the shared token, ends the timer and waits
 * for the loop, after which Report does nothing.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace MelnoLia.Agent.Hub.Dispatch;

/// <summary>
/// Bridges a handler's <see cref="IProgress{T}"/> output to the hub:
/// each reported line becomes a <c>JobLogAsync</c> call, and a periodic
/// timer sends a keepalive <c>JobProgressAsync</c> whenever nothing has
/// been reported for the keepalive interval.
/// </summary>
internal sealed class StepProgressAdapter : IProgress<string>, IAsyncDisposable
{
    private readonly IStepProgressSink _sink;
    private readonly Guid _jobId;
    private readonly Guid _stepId;
    private readonly string _stepTitle;
    private readonly int _jobProgressPercent;
    private readonly TimeSpan _keepaliveInterval;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly PeriodicTimer _timer;
    private readonly Task _keepaliveLoop;
    /// <summary>
    /// One token stops both pending log sends and the keepalive loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds a TimeProvider timestamp, written by Report and read by the loop on other threads,
    /// hence the Interlocked access.
    /// </summary>
    private long _lastEmittedTimestamp;
    private bool _disposed;

    public StepProgressAdapter(
        IStepProgressSink sink,
        Guid jobId,
        Guid stepId,
        string stepTitle,
        int jobProgressPercent,
        TimeSpan keepaliveInterval,
        TimeProvider time,
        ILogger logger)
    {
        _sink = sink;
        _jobId = jobId;
        _stepId = stepId;
        _stepTitle = stepTitle;
        _jobProgressPercent = jobProgressPercent;
        _keepaliveInterval = keepaliveInterval;
        _time = time;
        _logger = logger;
        // Starting the clock at construction means the first keepalive needs a full interval of
        // silence.
        _lastEmittedTimestamp = _time.GetTimestamp();
        _timer = new PeriodicTimer(_keepaliveInterval, _time);
        // The loop starts right away on the thread pool and runs until disposal.
        _keepaliveLoop = Task.Run(KeepaliveLoopAsync);
    }

    /// <summary>
    /// Convenience overload that wraps the connection in a HubConnectionStepProgressSink.
    /// </summary>
    public StepProgressAdapter(
        HubConnection connection,
        Guid jobId,
        Guid stepId,
        string stepTitle,
        int jobProgressPercent,
        TimeSpan keepaliveInterval,
        TimeProvider time,
        ILogger logger)
        : this(new HubConnectionStepProgressSink(connection), jobId, stepId, stepTitle,
            jobProgressPercent, keepaliveInterval, time, logger)
    {
    }

    public void Report(string line)
    {
        if (_disposed)
        {
            return;
        }

        // The silence clock resets before the send, so even a line whose send fails holds back the
        // next keepalive.
        Interlocked.Exchange(ref _lastEmittedTimestamp, _time.GetTimestamp());
        var (stream, body) = SplitStreamFromLine(line);
        // Not awaited, so Report returns at once; send errors are handled inside SendLogAsync.
        _ = SendLogAsync(stream, body);
    }

    private async Task SendLogAsync(string stream, string body)
    {
        try
        {
            await _sink.JobLogAsync(_jobId, _stepId, stream, body, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // adapter disposed
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "JobLogAsync failed for job {JobId} step {StepId}; line dropped", _jobId, _stepId);
        }
    }

    private async Task KeepaliveLoopAsync()
    {
        try
        {
            while (await _timer.WaitForNextTickAsync(_cts.Token).ConfigureAwait(false))
            {
                var last = Interlocked.Read(ref _lastEmittedTimestamp);
                // With a 30 s interval and a line at 20 s, the tick at 30 s sees 10 s of silence
                // and skips, while the tick at 60 s sees 40 s and sends, so silence can last
                // almost two intervals.
                if (_time.GetElapsedTime(last) < _keepaliveInterval)
                {
                    continue;
                }

                try
                {
                    // The percent stays the value fixed at construction; keepalives do not move it
                    // or reset the stamp, so continued silence gets one on every tick.
                    await _sink.JobProgressAsync(_jobId, _jobProgressPercent,
                        $"in progress: {_stepTitle}", _cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a send means disposal, so the loop ends.
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex,
                        "Keepalive JobProgressAsync failed for job {JobId} step {StepId}", _jobId, _stepId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // adapter disposed
        }
    }

    /// <summary>
    /// Splits a <c>"stream:body"</c> line, as the plugins report it, into its stream name and
    /// body.
    /// The prefix must be 1–16 letters, digits, '-', '.' or '_' followed by
    /// ':'; anything else is reported whole on <c>stdout</c>.
    /// </summary>
    internal static (string Stream, string Body) SplitStreamFromLine(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return ("stdout", string.Empty);
        }

        var colon = line.IndexOf(':');
        // An empty prefix (colon at index 0) or a prefix longer than 16 characters keeps the whole
        // line on stdout.
        if (colon <= 0 || colon > 16)
        {
            return ("stdout", line);
        }

        var stream = line.Substring(0, colon);
        foreach (var ch in stream)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII; "a b:c"
            // fails on the space and stays whole.
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_')
            {
                return ("stdout", line);
            }
        }

        // The body is everything after the colon, leading spaces included.
        return (stream, line.Substring(colon + 1));
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal is a no-op.
        if (_disposed)
        {
            return;
        }

        // Set first, so Report stops sending before teardown begins.
        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        // Disposing the timer also ends WaitForNextTickAsync by returning false, so the loop stops
        // either way.
        _timer.Dispose();
        try
        {
            // Waiting here guarantees no keepalive is sent after disposal completes.
            await _keepaliveLoop.ConfigureAwait(false);
        }
        catch
        {
            // keepalive failures are not the caller's concern
        }

        // Disposed last, after the loop that reads its token has finished.
        _cts.Dispose();
    }
}
