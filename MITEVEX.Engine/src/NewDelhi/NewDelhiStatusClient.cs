/*
 * Polls a node's status endpoint and publishes each reading to the caller. Output stops once
 * cancellation is requested or the signed-in user is no longer the target's owner. RunAttempt
 * prepares a signer and loops signed GETs, feeding each snapshot to Receive. Receive time-stamps
 * each update, carries the last snapshot into updates that lack one, and enqueues it on a
 * single-action buffer. That buffer adds the queueing delay to the age before publishing. If
 * polling throws while the session is still current, the failure is logged, an error update is
 * queued, and RunAsync waits up to two seconds for it to be published.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>Receives a server's stats through signed requests while its owner stays signed in.</summary>
    public sealed partial class NewDelhiStatusClient : INewDelhiStatusClient
    {
        private INewDelhiConnectionAuthenticator _authenticator;
        private ICredentialsManager _credentials;
        private IBufferManager _buffers;
        private ILogger _logger;
        private const string StatsError = "Could not receive this server’s stats.";

        public NewDelhiStatusClient(INewDelhiConnectionAuthenticator authenticator,
            ICredentialsManager credentials, IBufferManager buffers, ILogger logger)
            => (_authenticator, _credentials, _buffers, _logger) = (authenticator, credentials, buffers, logger);

        public async Task RunAsync(NewDelhiStatusTarget target, Func<NewDelhiStatusUpdate, Task> publish,
            CancellationToken cancellationToken)
        {
            var latest = default(StatsDelivery);
            TaskCompletionSource errorDelivered = null;
            // Both conditions are rechecked on receipt and again just before publishing, so a
            // reading queued before a user switch is dropped rather than shown to the new user.
            bool SessionCurrent() => !cancellationToken.IsCancellationRequested && _credentials.SignedInUser?.IxnorenToken == target.OwnerId;
            var readings = _buffers.CreateSingleActionBuffer<StatsDelivery>(async delivery =>
            {
                try
                {
                    // The time spent queued is added to the age: a snapshot 3 s old at receipt and
                    // published 0.2 s later goes out with AgeAtReceipt 3.2 s. The cancellation
                    // exception is swallowed only when this token caused it.
                    if (SessionCurrent()) await publish(delivery.Update with { AgeAtReceipt = delivery.Update.AgeAtReceipt + TimeProvider.System.GetElapsedTime(delivery.ReceivedAt) }).WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
                finally { if (delivery.Update.State is NewDelhiStatsConnectionState.Error) errorDelivered?.TrySetResult(); }
            });
            void Receive(NewDelhiStatusUpdate update)
            {
                if (!SessionCurrent()) return;
                var receivedAt = TimeProvider.System.GetTimestamp();
                // An update without a snapshot inherits the previous one, aged by the time between
                // the two receipts. A snapshot 4 s old at its receipt, received 6 s before this
                // update, is passed on as 10 s old.
                if (update.Snapshot is null && latest?.Update.Snapshot is not null)
                    update = update with { Snapshot = latest.Update.Snapshot, AgeAtReceipt = latest.Update.AgeAtReceipt + TimeProvider.System.GetElapsedTime(latest.ReceivedAt, receivedAt) };
                // Created once, at the first error. RunContinuationsAsynchronously keeps the code
                // awaiting in RunAsync from resuming inline on the buffer's thread.
                if (update.State is NewDelhiStatsConnectionState.Error) errorDelivered ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // latest is updated before enqueuing, so the next Receive inherits from this
                // update even if the buffer hasn't published it yet.
                readings.Enqueue(latest = new StatsDelivery(update, receivedAt));
            }
            // The filter lets exceptions escape to the caller once the session has ended,
            // including the cancellation exception from Task.Delay.
            try { await RunAttempt(target, Receive, cancellationToken); }
            catch (Exception ex) when (SessionCurrent())
            {
                await LogFailure(ex);
                Receive(NewDelhiStatusUpdate.Errored(StatsError));
                // errorDelivered stays null if Receive dropped the error because the session ended
                // in the meantime. WaitAsync with a timeout throws TimeoutException if publishing
                // takes longer than 2 s.
                if (errorDelivered is not null) await errorDelivered.Task.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            }
        }

        /// <summary>
        /// Only type names and the numeric status code are logged, for example
        /// "HttpRequestException; HTTP status 401; cause unavailable", and never the exception
        /// messages.
        /// </summary>
        private Task LogFailure(Exception ex)
            => _logger.Error($"Server stats failed: {ex.GetType().Name}; HTTP status {(ex is HttpRequestException { StatusCode: { } status } ? ((int)status).ToString() : "unavailable")}; cause {ex.InnerException?.GetType().Name ?? "unavailable"}");
    }

    partial class NewDelhiStatusClient
    {
        /// <summary>
        /// The delay starts after each response has been handled, so the real period is 5 s plus
        /// the request time.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Asks the server's api/status with a signed request every PollInterval until cancelled.
        /// A failed request throws.
        /// </summary>
        private async Task RunAttempt(NewDelhiStatusTarget target, Action<NewDelhiStatusUpdate> receive, CancellationToken cancellationToken)
        {
            // Built from the target so the authenticator and URL builder apply the same
            // base-address and node-id checks used elsewhere.
            var config = new ServerCredentialsBase { BaseAddress = target.Endpoint, NewDelhiId = target.NewDelhiId, FriendlyName = target.Endpoint };
            var signer = await _authenticator.PrepareAsync(config, cancellationToken);
            var statusUri = new Uri(new Uri(NewDelhiStatics.GetApiRestBaseUrl(config)), "status");
            // One client serves the whole attempt and is disposed when the loop ends, which
            // happens only through an exception or cancellation.
            using var client = new HttpClient();
            while (true)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, statusUri);
                // A GET has no body, so the signature covers an empty payload.
                signer.SignHttpRequest(request, "");
                using var response = await client.SendAsync(request, cancellationToken);
                // A non-success status throws HttpRequestException carrying the status code that
                // LogFailure reports.
                response.EnsureSuccessStatusCode();
                var snapshot = JsonSerializer.Deserialize<NewDelhiStatusSnapshot>(await response.Content.ReadAsStringAsync(cancellationToken), SWSerializer.DefaultOptions);
                // A negative age, which happens when the node's clock runs ahead of this one, is
                // clamped to zero.
                var age = DateTime.UtcNow - snapshot.CapturedAtUtc;
                receive(new NewDelhiStatusUpdate(NewDelhiStatsConnectionState.Connected, snapshot, AgeAtReceipt: age > TimeSpan.Zero ? age : TimeSpan.Zero));
                await Task.Delay(PollInterval, cancellationToken);
            }
        }

        /// <summary>
        /// ReceivedAt is a TimeProvider timestamp rather than a wall-clock time, so it is only
        /// meaningful through GetElapsedTime.
        /// </summary>
        private sealed record StatsDelivery(
            NewDelhiStatusUpdate Update,
            long ReceivedAt);
    }
}
