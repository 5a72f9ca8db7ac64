/*
 * Debounces presentation changes. A new key waits the delay before TakeReady yields it once.
 * Queuing the pending key again updates its value without extending the wait, and queuing the
 * committed key again cancels any pending change.
 */
namespace CommandOverlay;
public sealed class StablePresentation<T> where T : class
{
  private readonly double delayMilliseconds; private string? committedKey, pendingKey; private T? pending; private double due;
  public StablePresentation(double delayMilliseconds = 90) => this.delayMilliseconds = delayMilliseconds;
  public void Queue(string key, T value, double now) { if (key == committedKey) { pending = null; pendingKey = null; return; } if (key != pendingKey) due = now + delayMilliseconds; pendingKey = key; pending = value; }
  public T? TakeReady(double now) { if (pending == null || now < due) return null; var value = pending; committedKey = pendingKey; pending = null; pendingKey = null; return value; }
  public void Clear() { committedKey = null; pendingKey = null; pending = null; }
}
