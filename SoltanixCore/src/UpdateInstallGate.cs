/*
 * Worker leases and an install reservation exclude each other under one lock. TryEnterWork returns
 * a lease that counts a worker until it is disposed. TryReserve succeeds only with no workers, no
 * reservation and the callback reporting not busy.
 */
using System.Text.Json;

namespace Soltanix.Core;

/// <summary>Lets work run concurrently until an update install reserves the gate; no new work enters while it is reserved.</summary>
public sealed class UpdateInstallGate
{
    readonly object sync = new();
    int workers;
    bool reserved;
    public bool Reserved { get { lock (sync) return reserved; } }
    public IDisposable? TryEnterWork()
    {
        lock (sync) { if (reserved) return null; workers++; return new Lease(this); }
    }
    public bool TryReserve(Func<bool> otherwiseBusy)
    {
        lock (sync)
        {
            if (reserved || workers != 0 || otherwiseBusy()) return false;
            reserved = true;
            return true;
        }
    }
    public void ReleaseReservation() { lock (sync) reserved = false; }
    sealed class Lease(UpdateInstallGate owner) : IDisposable
    {
        UpdateInstallGate? gate = owner;
        public void Dispose()
        {
            // Exchanging the gate for null makes a repeated Dispose decrement the worker count
            // only once.
            var held = Interlocked.Exchange(ref gate, null);
            if (held is not null) lock (held.sync) held.workers--;
        }
    }
}
