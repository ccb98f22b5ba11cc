/*
 * Queues outgoing SMTP sends and runs them one at a time on a background loop. EnqueueSend creates
 * a job, deduplicates it by client token under _tokenLock, pushes it onto _queue and releases
 * _signal once. RunLoopAsync waits on _signal, dequeues one job, marks it as _current and hands it
 * to ISmtpService.SendAsync, copying progress stages onto the job. Callers keep the returned job
 * and watch its Stage, Error, OriginHash and MessageId. Disposal requests a stop and then marks
 * every job still queued as Failed.
 */
using System.Collections.Concurrent;
using Dalsanix.Core.Tasks;
using Dalsanix.Mail.Models;

namespace Dalsanix.Mail.Services.Smtp;

/// <summary>
/// 送信トレイ。<see cref="EnqueueSend"/> で積まれたジョブを 1 件ずつ <see cref="ISmtpService"/> で送信する。
/// 同じ clientToken のジョブが失敗以外の状態で残っていれば、新しく積まずにそのジョブを返す（二重送信防止）。
/// </summary>
public sealed class SmtpSendProcessor : CupperTask
{
    private readonly ISmtpService _smtp;
    private readonly ConcurrentQueue<SmtpSendJob> _queue = new();
    /// <summary>
    /// Counts queued jobs: each Enqueue is paired with one Release, so each completed WaitAsync
    /// stands for at most one dequeue.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly object _tokenLock = new();
    /// <summary>
    /// Maps a client token to its latest job; an entry is replaced only when the earlier job has
    /// failed.
    /// </summary>
    private readonly Dictionary<string, SmtpSendJob> _byToken = new();
    /// <summary>
    /// Written by the loop and read by PendingCount from other threads; volatile keeps those reads
    /// current.
    /// </summary>
    private volatile SmtpSendJob? _current;

    public SmtpSendProcessor(ISmtpService smtp) : base("SmtpSender")
    {
        _smtp = smtp;
    }

    protected override string Kind => "SmtpSender";

    /// <summary>
    /// The job being sent still counts as pending, from its dequeue until the send finishes or
    /// fails.
    /// </summary>
    public override int PendingCount => _queue.Count + (_current != null ? 1 : 0);

    /// <summary>送信ジョブを送信トレイへ積む。</summary>
    public SmtpSendJob EnqueueSend(BaseAccountDTO baseacc, SmtpAccountDTO smtp, SendMessageDTO message, string recipient, string? clientToken)
    {
        var job = new SmtpSendJob(baseacc, smtp, message, recipient);
        // A null or empty token skips deduplication, so every such call queues a new send.
        if (!string.IsNullOrEmpty(clientToken))
        {
            lock (_tokenLock)
            {
                // A failed send may be retried with the same token; anything else is the same send.
                if (_byToken.TryGetValue(clientToken, out var existing) && existing.Stage != SmtpSendStage.Failed) return existing;
                _byToken[clientToken] = job;
            }
        }
        // Checked after the token is recorded, so a token whose job fails here can be used again
        // by a later call.
        if (StopToken.IsCancellationRequested)
        {
            Fail(job, "送信プロセッサは停止しています。");
            return job;
        }
        _queue.Enqueue(job);
        // If disposal has already disposed the semaphore, the release is skipped.
        try { _signal.Release(); } catch (ObjectDisposedException) { }
        return job;
    }

    protected override async Task RunLoopAsync()
    {
        while (!StopToken.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(StopToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // A wake-up that finds the queue empty just goes back to waiting.
            if (!_queue.TryDequeue(out var job)) continue;

            _current = job;
            State = CupperTaskState.Running;
            try
            {
                // Done and Failed are filtered out of the progress callback so the loop sets them
                // itself: Done only after the hash and Message-ID are stored, Failed together with
                // Error.
                var result = await _smtp.SendAsync(job.Base, job.Smtp, job.Message,
                    stage => { if (stage != SmtpSendStage.Done && stage != SmtpSendStage.Failed) job.Stage = stage; },
                    StopToken).ConfigureAwait(false);
                job.OriginHash = result.OriginHash;
                job.MessageId = result.MessageId;
                // Done is set last, so a caller that sees Done also sees the hash and the Message-ID.
                job.Stage = SmtpSendStage.Done;
                OnCommandProcessed();
            }
            catch (Exception ex)
            {
                OnFailure("Send", ex);
                Fail(job, ex.Message);
            }
            finally { _current = null; }
        }
    }

    private static void Fail(SmtpSendJob job, string error)
    {
        job.Error = error;
        job.Stage = SmtpSendStage.Failed;
    }

    public override async ValueTask DisposeAsync()
    {
        // The stop is requested before base disposal; after it, jobs left in the queue are marked
        // Failed, and only then is the semaphore disposed, which EnqueueSend's
        // ObjectDisposedException guard allows for.
        RequestStop();
        await base.DisposeAsync().ConfigureAwait(false);
        while (_queue.TryDequeue(out var job)) Fail(job, "送信プロセッサが停止しました。");
        _signal.Dispose();
    }
}
