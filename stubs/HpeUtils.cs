// Stand-in for Google.Hpe.Utils (the client's shared utility library), which can't be had here:
// argument checks, an atomic flag, CRC-32, size formatting, delays and timers.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        public static void True(bool condition)
        {
            if (!condition)
            {
                throw new ArgumentException("Requirement failed.");
            }
        }

        public static T NotNull<T>(T value, string name = null) where T : class =>
            value ?? throw new ArgumentNullException(name ?? typeof(T).Name);
    }

    /// <summary>
    /// A bool with atomic read-and-replace; usable as a non-readonly field with no initializer.
    /// </summary>
    public struct AtomicBoolean
    {
        private int _value;

        public bool GetAndSet(bool value) => Interlocked.Exchange(ref _value, value ? 1 : 0) != 0;
    }

    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Waits for the source as its owner: cancelling the token cancels the source itself.
        /// </summary>
        public static async Task<T> WaitAsOwnerAsync<T>(this TaskCompletionSource<T> source,
            CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() => source.TrySetCanceled(cancellationToken)))
            {
                return await source.Task.ConfigureAwait(false);
            }
        }
    }

    public static class Crc32
    {
        private static readonly uint[] IeeeTable = CreateTable(0xEDB88320);
        private static readonly uint[] CastagnoliTable = CreateTable(0x82F63B78);

        public static Task<uint> ComputeCrc32IeeeChecksumAsync(Stream stream, CancellationToken cancellationToken) =>
            ComputeAsync(stream, IeeeTable, cancellationToken);

        public static Task<uint> ComputeCrc32CChecksumAsync(Stream stream, CancellationToken cancellationToken) =>
            ComputeAsync(stream, CastagnoliTable, cancellationToken);

        private static uint[] CreateTable(uint polynomial)
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint crc = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ polynomial : crc >> 1;
                }
                table[i] = crc;
            }
            return table;
        }

        private static async Task<uint> ComputeAsync(Stream stream, uint[] table, CancellationToken cancellationToken)
        {
            uint crc = 0xFFFFFFFF;
            var buffer = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                }
            }
            return ~crc;
        }
    }

    public static class ByteSizeFormatter
    {
        private static readonly string[] Suffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string SizeSuffix(long value)
        {
            int magnitude = 0;
            decimal size = value;
            while (size >= 1024 && magnitude < Suffixes.Length - 1)
            {
                size /= 1024;
                magnitude++;
            }
            return magnitude == 0 ? $"{value} bytes" : $"{size:0.##} {Suffixes[magnitude]}";
        }
    }

    public interface IDelayerLite
    {
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
    }

    public sealed class DelayerLite : IDelayerLite
    {
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken) => Task.Delay(delay, cancellationToken);
    }
}

namespace Google.Hpe.Utils.Timing
{
    public interface ITimer
    {
        RunningTimer StartTimer();
    }

    public sealed class RunningTimer
    {
        private readonly Func<TimeSpan> _now;
        private readonly TimeSpan _start;

        public RunningTimer(Func<TimeSpan> now)
        {
            _now = now;
            _start = now();
        }

        public TimeSpan Elapsed() => _now() - _start;
    }

    public sealed class StopwatchTimer : ITimer
    {
        public RunningTimer StartTimer() =>
            new RunningTimer(() => TimeSpan.FromTicks(System.Diagnostics.Stopwatch.GetTimestamp() *
                                                      TimeSpan.TicksPerSecond / System.Diagnostics.Stopwatch.Frequency));
    }
}
