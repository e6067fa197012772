/*
 * Tracks how fast the device is turning while a spin effect runs and reports it as a level every
 * 100 ms. Gyrometer readings arrive on the sensor's thread, and OnReading keeps only the largest
 * magnitude seen, under the shared lock. A timer started by Start calls Flush, which takes that
 * peak, resets it and raises Level. Stop, also called by Dispose, unsubscribes from the sensor and
 * disposes the timer, so Level stops firing.
 */
using Windows.Devices.Sensors;

namespace ZendeNo;

/// <summary>
/// Level of the gyrometer while the rotation effect runs. Start/stop bracket
/// the spin, so the sensor only reports while it is running.
/// </summary>
internal sealed class Spin : IDisposable
{
    private readonly object _lock = new();
    private Gyrometer? _g;
    private System.Threading.Timer? _t;
    private double _peak;
    private bool _on;

    /// <summary>Most recent 100 ms peak while spinning.</summary>
    public event Action<double>? Level;

    public bool Available
    {
        get { try { return Gyrometer.GetDefault() != null; } catch { return false; } }
    }

    public bool Start()
    {
        lock (_lock)
        {
            // Calling Start again while running returns true without subscribing a second handler.
            if (_on) return true;
            try { _g ??= Gyrometer.GetDefault(); } catch { _g = null; }
            if (_g is null) return false;

            // The interval is the larger of the sensor's minimum and 50 ms, so a 16 ms minimum
            // becomes 50. A failure here is ignored and the sensor's own interval stays.
            try { _g.ReportInterval = Math.Max(_g.MinimumReportInterval, 50); }
            catch { }
            _g.ReadingChanged += OnReading;

            _on = true;
            _t = new System.Threading.Timer(_ => Flush(), null, 100, 100);
            return true;
        }
    }

    /// <summary>
    /// Length of the angular velocity vector, so (3, 4, 0) gives 5. A null reading counts as 0.
    /// </summary>
    private static double Mag(GyrometerReading? r)
        => r is null
            ? 0
            : Math.Sqrt(r.AngularVelocityX * r.AngularVelocityX
                        + r.AngularVelocityY * r.AngularVelocityY
                        + r.AngularVelocityZ * r.AngularVelocityZ);

    private void OnReading(Gyrometer s, GyrometerReadingChangedEventArgs e)
    {
        var m = Mag(e.Reading);
        lock (_lock) { if (m > _peak) _peak = m; }
    }

    private void Flush()
    {
        double p;
        Gyrometer? g;
        // Taking and resetting the peak under the lock puts readings that arrive during the
        // callback into the next window. The callback returns early if Stop ran in between.
        lock (_lock) { if (!_on) return; p = _peak; _peak = 0; g = _g; }
        // A window with no readings reports the sensor's current value instead of zero.
        if (p == 0 && g != null)
            try { p = Mag(g.GetCurrentReading()); } catch { }
        // Level is raised on a thread-pool thread, not the UI thread. Handler exceptions are
        // swallowed so the timer keeps firing.
        try { Level?.Invoke(Math.Round(p, 1)); } catch { }
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (!_on) return;
            _on = false;
            try
            {
                if (_g != null)
                {
                    _g.ReadingChanged -= OnReading;
                    _g.ReportInterval = 0;
                }
            }
            catch { }
            _t?.Dispose(); _t = null; _peak = 0;
        }
    }

    public void Dispose() => Stop();
}
