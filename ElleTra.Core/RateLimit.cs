namespace ElleTra;

/// <summary>
/// Deja pasar como mucho una llamada por intervalo; lo que llega antes de tiempo se descarta.
/// </summary>
public sealed class RateLimit
{
    TimeSpan interval;
    readonly object gate = new();
    /// <summary>
    /// long.MinValue marks "never allowed", so the first call always passes.
    /// </summary>
    long last = long.MinValue;

    public RateLimit(TimeSpan interval)
        => this.interval = interval;

    /// <summary>Reserva el turno si ya ha pasado el intervalo; si no, no lo toca: se descarta, no se aplaza.</summary>
    public bool Allow()
    {
        lock (gate)
        {
            // TickCount64 is monotonic, so changes to the wall clock neither block nor unlock
            // calls.
            var now = Environment.TickCount64;
            if (last != long.MinValue && now - last < interval.TotalMilliseconds) return false;
            // Only an accepted call moves the window. Rejected calls do not extend the wait.
            last = now;
            return true;
        }
    }
}
