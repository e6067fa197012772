/*
 * Stand-in for the Windows gyrometer (Windows.Devices.Sensors from the Windows SDK contracts),
 * which is a device and is not on this machine. Only the members Spin uses are here. GetDefault
 * answers a gyrometer only when the environment variable ZENDENO_GYRO names a text file of
 * readings, one "x y z" line each in degrees per second; otherwise it answers null, as on a PC
 * without the sensor. While ReportInterval is above zero and ReadingChanged has a handler, the
 * stand-in raises ReadingChanged with the next line every ReportInterval ms until the lines run out.
 */
using System.Globalization;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Sensors
{
    public sealed class GyrometerReading
    {
        public double AngularVelocityX { get; }
        public double AngularVelocityY { get; }
        public double AngularVelocityZ { get; }
        internal GyrometerReading(double x, double y, double z) { AngularVelocityX = x; AngularVelocityY = y; AngularVelocityZ = z; }
    }

    public sealed class GyrometerReadingChangedEventArgs
    {
        public GyrometerReading Reading { get; }
        internal GyrometerReadingChangedEventArgs(GyrometerReading r) => Reading = r;
    }

    public sealed class Gyrometer
    {
        private readonly Queue<GyrometerReading> _next;
        private GyrometerReading? _last;
        private System.Threading.Timer? _timer;
        private uint _interval;

        private Gyrometer(IEnumerable<GyrometerReading> lines) => _next = new Queue<GyrometerReading>(lines);

        public static Gyrometer? GetDefault()
        {
            var file = Environment.GetEnvironmentVariable("ZENDENO_GYRO");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            return new Gyrometer(File.ReadAllLines(file)
                .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length == 3)
                .Select(p => new GyrometerReading(double.Parse(p[0], CultureInfo.InvariantCulture),
                    double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture))));
        }

        public uint MinimumReportInterval => 16;

        public uint ReportInterval
        {
            get => _interval;
            set
            {
                _interval = value;
                _timer?.Dispose();
                _timer = value == 0 ? null : new System.Threading.Timer(_ => Tick(), null, value, value);
            }
        }

        public event Windows.Foundation.TypedEventHandler<Gyrometer, GyrometerReadingChangedEventArgs>? ReadingChanged;

        public GyrometerReading? GetCurrentReading() { lock (_next) return _last; }

        private void Tick()
        {
            GyrometerReading r;
            lock (_next)
            {
                if (ReadingChanged is null || _next.Count == 0) return;
                r = _last = _next.Dequeue();
            }
            ReadingChanged?.Invoke(this, new GyrometerReadingChangedEventArgs(r));
        }
    }
}
