/*
 * Drives one QR pairing attempt at a time against IElectronBindingSession. StartAsync and
 * StopAsync each bump a shared generation counter under one lock, and that counter decides which
 * run's snapshots reach the callback and which tickets get withdrawn. A run withdraws the previous
 * ticket, checks that pairing is offered, creates a ticket, renders its QR image and polls its
 * status until a final state. Snapshots are marshalled to the synchronization context captured at
 * construction.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace SelreRa {
  internal sealed class ElectronBindingFlow : IDisposable {
    /// <summary>
    /// Carries the created ticket id out of ExecuteAsync, so RunAsync can still withdraw it when
    /// ExecuteAsync threw.
    /// </summary>
    private sealed class Operation { internal string CreatedId; }
    private readonly IElectronBindingSession query;
    private readonly Action<ElectronBindingSnapshot> changed;
    private readonly SynchronizationContext context;
    private readonly object gate = new object();
    private CancellationTokenSource running;
    private Task current = Task.FromResult(0);
    private string ticketId, requestId;
    private int generation;
    private bool stopped;

    internal ElectronBindingFlow(IElectronBindingSession query, Action<ElectronBindingSnapshot> changed) {
      if (query == null || changed == null) throw new ArgumentNullException();
      this.query = query; this.changed = changed;
      // Captured once; if the flow is built off a UI thread this is null and callbacks run inline
      // on whatever thread publishes.
      context = SynchronizationContext.Current;
    }

    internal Task StartAsync(bool retryUncertainCreation = false) {
      CancellationTokenSource owner, fresh;
      string oldId, nextRequest;
      int epoch;
      Task task;
      lock (gate) {
        if (stopped) throw new ObjectDisposedException("ElectronBindingFlow");
        owner = running; oldId = ticketId;
        // The previous request id is reused only when the caller asks and no ticket id was ever
        // recorded for it; otherwise a fresh id is generated.
        nextRequest = retryUncertainCreation && oldId == null && requestId != null
          ? requestId : Guid.NewGuid().ToString("N");
        requestId = nextRequest; ticketId = null; epoch = ++generation;
        running = fresh = new CancellationTokenSource();
      }
      if (owner != null) Cancel(owner);
      Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Loading));
      task = RunAsync(epoch, fresh, oldId, nextRequest);
      // Only the newest run is stored, so StopAsync waits on the latest work and not on a
      // superseded one.
      lock (gate) if (generation == epoch) current = task;
      return task;
    }

    private async Task RunAsync(int epoch, CancellationTokenSource owner, string oldId, string nextRequest) {
      var operation = new Operation();
      Exception failure = null;
      try {
        try { await ExecuteAsync(epoch, owner, oldId, nextRequest, operation).ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        bool orphaned;
        lock (gate) orphaned = stopped || generation != epoch;
        // A superseded run's ticket was never stored in ticketId, or was cleared by the newer
        // call, so nobody else will withdraw it.
        if (orphaned && operation.CreatedId != null)
          await RevokeAsync(operation.CreatedId).ConfigureAwait(false);
        // Rethrows the original exception with its stack trace after cleanup.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
      } finally {
        // A newer StartAsync may already own running; only this run's own source is cleared before
        // it is disposed.
        lock (gate) if (ReferenceEquals(running, owner)) running = null;
        owner.Dispose();
      }
    }

    private async Task ExecuteAsync(int epoch, CancellationTokenSource owner,
        string oldId, string nextRequest, Operation operation) {
      try {
        if (oldId != null) await RevokeAsync(oldId).ConfigureAwait(false);
        // Revoking can take up to two seconds, so cancellation is rechecked before any new
        // request.
        owner.Token.ThrowIfCancellationRequested();
        if (!await query.BindingAvailableAsync(owner.Token).ConfigureAwait(false)) {
          Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Unavailable));
          return;
        }
        ElectronBindingTicket ticket = await query.CreateBindingAsync(nextRequest, owner.Token)
          .ConfigureAwait(false);
        operation.CreatedId = ticket.Id;
        // The ticket id is recorded only while this run is still current, so a later Start or Stop
        // revokes only current tickets.
        lock (gate) if (!stopped && generation == epoch) ticketId = ticket.Id;
        owner.Token.ThrowIfCancellationRequested();
        if (ticket.State == "bound") {
          Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Bound)); return;
        }
        if (ticket.State != "pending" || ticket.Expired) {
          Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Expired)); return;
        }
        byte[] qr = BindingQrEncoder.Png(ticket.Payload, 4);
        ticket.Payload = null;
        while (!owner.IsCancellationRequested) {
          if (ticket.Expired) { Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Expired)); return; }
          Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Ready, qr, ticket.RemainingSeconds));
          // Sleeps the poll interval but never past expiry, with at least 1 ms: PollSeconds 3 with
          // 1200 ms left waits 1200 ms.
          await Task.Delay(Math.Min(ticket.PollSeconds * 1000, Math.Max(1, ticket.RemainingMilliseconds)), owner.Token).ConfigureAwait(false);
          if (ticket.Expired) { Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Expired)); return; }
          ElectronBindingTicket newest;
          using (var networkTimeout = CancellationTokenSource.CreateLinkedTokenSource(owner.Token)) {
            Task<ElectronBindingTicket> pending = query.BindingStatusAsync(ticket.Id, networkTimeout.Token);
            // The status call races the remaining lifetime; if the ticket expires first, Expired
            // is published without waiting on the network.
            if (await Task.WhenAny(pending, Task.Delay(Math.Max(1, ticket.RemainingMilliseconds),
                networkTimeout.Token)).ConfigureAwait(false) != pending) {
              Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Expired));
              networkTimeout.Cancel();
              // Awaiting the cancelled call observes its fault so it is not left unobserved.
              try { await pending.ConfigureAwait(false); } catch (Exception) { }
              return;
            }
            try { newest = await pending.ConfigureAwait(false); }
            finally { networkTimeout.Cancel(); }
          }
          if (newest.State == "bound") { Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Bound)); return; }
          if (newest.State != "pending" || newest.Expired) {
            Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Expired)); return;
          }
        }
      } catch (OperationCanceledException) {
        // Also reached when superseded; Publish then drops the snapshot because the generation has
        // moved on.
        Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Hidden));
      } catch (WorkspaceQueryException exception) {
        // Maps 401/403 to SignInRequired, 404/503 to Unavailable, 410 to Expired and any other
        // status to Failed.
        Publish(epoch, new ElectronBindingSnapshot(
          exception.Status == 401 || exception.Status == 403 ? ElectronBindingState.SignInRequired
          : exception.Status == 404 || exception.Status == 503 ? ElectronBindingState.Unavailable
          : exception.Status == 410 ? ElectronBindingState.Expired
          : ElectronBindingState.Failed));
      } catch (Exception) {
        Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Failed));
      }
    }

    internal Task StopAsync() {
      CancellationTokenSource owner;
      string oldId;
      Task work;
      int epoch;
      lock (gate) {
        // Clearing requestId means a later retry after a stop always gets a fresh request id.
        owner = running; running = null; oldId = ticketId; ticketId = requestId = null;
        epoch = ++generation; work = current;
      }
      if (owner != null) Cancel(owner);
      Publish(epoch, new ElectronBindingSnapshot(ElectronBindingState.Hidden));
      // The returned task finishes only after the old ticket is withdrawn and the previous run has
      // ended.
      return FinishStopAsync(work, oldId);
    }

    private async Task FinishStopAsync(Task work, string oldId) {
      if (oldId != null) await RevokeAsync(oldId).ConfigureAwait(false);
      await work.ConfigureAwait(false);
    }

    private async Task RevokeAsync(string id) {
      // Withdrawal is best effort: it gets two seconds and any failure is ignored.
      using (var short_deadline = new CancellationTokenSource(2000)) {
        try { await query.CancelBindingAsync(id, short_deadline.Token).ConfigureAwait(false); }
        catch (Exception) { }
      }
    }

    private void Publish(int epoch, ElectronBindingSnapshot snapshot) {
      Action notify = delegate {
        lock (gate) {
          // The check runs when the notification is delivered, so a snapshot posted before a Start
          // or Stop is dropped; after Dispose only Hidden gets through.
          if (generation != epoch || (stopped && snapshot.State != ElectronBindingState.Hidden)) return;
          changed(snapshot);
        }
      };
      if (context != null && SynchronizationContext.Current != context) context.Post(_ => notify(), null);
      else notify();
    }

    /// <summary>
    /// RunAsync's finally may dispose the source concurrently, so a disposed source is ignored.
    /// </summary>
    private static void Cancel(CancellationTokenSource source) {
      try { source.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() {
      // StopAsync runs before stopped is set, then later StartAsync calls throw
      // ObjectDisposedException.
      Task cleanup = StopAsync();
      lock (gate) stopped = true;
      // Reading Exception marks a faulted cleanup as observed; Dispose itself never waits for it.
      cleanup.ContinueWith(task => { var ignored = task.Exception; },
        TaskContinuationOptions.OnlyOnFaulted);
    }
  }
}
