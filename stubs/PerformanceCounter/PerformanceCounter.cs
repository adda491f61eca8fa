// Stand-in for the Windows performance counters (stubs/PerformanceCounter): the two counters the
// redaction throttle reads, taken from /proc/stat and /proc/meminfo.
namespace System.Diagnostics
{
    public sealed class PerformanceCounter : IDisposable
    {
        private readonly string _categoryName;
        private (long Busy, long Total)? _previousCpuSample;

        public PerformanceCounter(string categoryName, string counterName)
            : this(categoryName, counterName, string.Empty)
        {
        }

        public PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            if (!(categoryName == "Processor" && counterName == "% Processor Time")
                && !(categoryName == "Memory" && counterName == "Available MBytes"))
                throw new InvalidOperationException($"Counter '{counterName}' in category '{categoryName}' does not exist.");

            _categoryName = categoryName;
        }

        /// <summary>
        /// The processor counter is a rate over the time since the previous sample, so its first
        /// sample is 0, as on Windows.
        /// </summary>
        public float NextValue()
        {
            if (_categoryName == "Memory")
            {
                var available = File.ReadLines("/proc/meminfo").First(p => p.StartsWith("MemAvailable:", StringComparison.Ordinal));
                return long.Parse(available.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024f;
            }

            var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();
            var idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);
            var sample = (Busy: fields.Sum() - idle, Total: fields.Sum());
            var previous = _previousCpuSample;
            _previousCpuSample = sample;
            if (previous == null || sample.Total == previous.Value.Total)
                return 0f;

            return 100f * (sample.Busy - previous.Value.Busy) / (sample.Total - previous.Value.Total);
        }

        public void Dispose()
        {
        }
    }
}
