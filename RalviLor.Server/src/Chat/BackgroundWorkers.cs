/*
 * Delivers committed chat messages to conversation members by draining an outbox table in id
 * order. A commit calls DeliveryDispatcher.Signal to wake the worker early; otherwise it polls
 * every five seconds. Each cycle delivers all pending rows in batches of 100 and marks each row
 * processed. About hourly it purges rows that were processed over seven days ago.
 */
using Dapper;
using RalviLor.Server.Data;

namespace RalviLor.Server.Chat;

/// <summary>Signal raised after a new store commit so that delivery does not wait for its polling.</summary>
public sealed class DeliveryDispatcher
{
    /// <summary>
    /// Capacity one with DropWrite means any number of signals sent before the next wait collapse
    /// into a single pending wake-up.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _signal =
        System.Threading.Channels.Channel.CreateBounded<bool>(
            new System.Threading.Channels.BoundedChannelOptions(1)
            {
                FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite
            });

    public void Signal() => _signal.Writer.TryWrite(true);

    /// <summary>
    /// Returns on a signal or when the timeout fires; only cancellation of ct escapes as an
    /// exception.
    /// </summary>
    public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            await _signal.Reader.ReadAsync(cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // fallback timeout reached
        }
    }
}

public sealed class DeliveryWorker(Db db, ChatStore store, Notifier notifier, DeliveryDispatcher dispatcher,
    ILogger<DeliveryWorker> logger) : Microsoft.Extensions.Hosting.BackgroundService
{
    private const int MaxAttempts = 10;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // MinValue makes the purge run on the very first pass.
        var lastCleanup = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessBatchAsync();

                // One-hour cleanup routine
                if (DateTime.UtcNow - lastCleanup > TimeSpan.FromHours(1))
                {
                    using var c = db.Open();
                    c.Execute(
                        "DELETE FROM outbox WHERE processed_at IS NOT NULL AND processed_at < @limit",
                        new { limit = DateTime.UtcNow.AddDays(-7).ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
                    lastCleanup = DateTime.UtcNow;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Falha ao processar a outbox.");
            }

            // Outside the try, so a failed cycle still pauses before retrying instead of spinning.
            await dispatcher.WaitAsync(TimeSpan.FromSeconds(5), stoppingToken);
        }
    }

    private async Task ProcessBatchAsync()
    {
        using var c = db.Open();
        // strictly ordered by global ID of the outbox (which itself is the order of commit)
        while (true)
        {
            // Re-querying after each batch picks up rows committed during delivery; the loop ends
            // only when no unprocessed row remains.
            var batch = c.Query<(long Id, long MessageId, long Attempts)>(
                "SELECT id, message_id, attempts FROM outbox WHERE processed_at IS NULL ORDER BY id LIMIT 100").ToList();
            if (batch.Count == 0) break;

            foreach (var (id, messageId, attempts) in batch)
            {
                try
                {
                    var message = store.GetMessage(c, messageId);
                    // A message that no longer exists is skipped but its row is still marked
                    // processed.
                    if (message is not null)
                    {
                        await notifier.ToUsers(store.MemberIds(c, message.ConversationId), "message", message);
                    }

                    c.Execute(
                        "UPDATE outbox SET processed_at = @now, attempts = attempts + 1 WHERE id = @Id",
                        new { Id = id, now = Clock.Now() });
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Entrega da mensagem {MessageId} falhou (tentativa {Attempt}).", messageId, attempts + 1);
                    // The SET uses the row's old attempts. A row at 9 attempts reaches 10 here,
                    // gets processed_at and stops blocking later rows; below the limit
                    // processed_at stays NULL.
                    c.Execute(
                        "UPDATE outbox SET attempts = attempts + 1, processed_at = CASE WHEN attempts + 1 >= @max THEN @now END WHERE id = @Id",
                        new { Id = id, now = Clock.Now(), max = MaxAttempts });
                    return; // do not advance: keep order for the next cycle
                }
            }
        }
    }
}
