/*
 * Newer framework members the connector calls that .NET Framework 4.8 lacks and the Polyfill
 * package does not supply, written as C# 14 extension members so the calls stay as they are,
 * plus the few types those members hand back (GCMemoryInfo, HighDpiMode, AesGcm), declared in the
 * namespaces the newer framework uses. Each member behaves as the one of the newer framework does,
 * as far as the 4.8 runtime can tell; where it keeps no figure, the doc comment says what stands in.
 * The extension class sits in namespace ralveRio so that its Split, which honours TrimEntries, is
 * found before Polyfill's, which hands TrimEntries on to the 4.8 Split that rejects it.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using TimeZoneConverter;

namespace ralveRio
{
    /// <summary>
    /// Extension members that stand in for framework members added after .NET Framework 4.8.
    /// </summary>
    internal static class Compat
    {
        /// <summary>The value .NET gives StringSplitOptions.TrimEntries.</summary>
        private const StringSplitOptions TrimEntriesFlag = (StringSplitOptions)2;

        extension(double)
        {
            /// <summary>True when the value is neither NaN nor an infinity.</summary>
            public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
        }

        extension(float)
        {
            /// <summary>True when the value is neither NaN nor an infinity.</summary>
            public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        }

        extension(Math)
        {
            /// <summary>
            /// Inverse hyperbolic sine, ln(x + sqrt(x² + 1)), worked on |x| and signed afterwards.
            /// Below 1e8 it is computed as ln(1 + a + a²/(1 + sqrt(1 + a²))) with the 1 kept apart,
            /// so small values keep their digits; above, as ln(2|x|), where x² would overflow. NaN,
            /// the infinities and zeros come back unchanged.
            /// </summary>
            public static double Asinh(double x)
            {
                double a = Math.Abs(x);
                if (double.IsNaN(x) || double.IsInfinity(x) || a == 0) return x;
                double result;
                if (a > 1e8)
                {
                    result = Math.Log(a) + Math.Log(2.0);
                }
                else
                {
                    // ln(1 + y) accurate for small y: the rounding of 1 + y cancels in y / (u - 1).
                    double y = a + a * a / (1.0 + Math.Sqrt(1.0 + a * a));
                    double u = 1.0 + y;
                    result = u == 1.0 ? y : Math.Log(u) * y / (u - 1.0);
                }
                return x < 0 ? -result : result;
            }
        }

        extension(Array)
        {
            /// <summary>Sets every element of the array to the value.</summary>
            public static void Fill<T>(T[] array, T value)
            {
                if (array == null) throw new ArgumentNullException(nameof(array));
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }

        extension(Environment)
        {
            /// <summary>
            /// Milliseconds of the monotonic clock (time since the system started), as a 64-bit
            /// value that does not wrap after 24.9 days as Environment.TickCount does.
            /// </summary>
            public static long TickCount64
            {
                get
                {
                    long timestamp = Stopwatch.GetTimestamp();
                    long frequency = Stopwatch.Frequency;
                    return timestamp / frequency * 1000 + timestamp % frequency * 1000 / frequency;
                }
            }
        }

        extension(Path)
        {
            /// <summary>
            /// True when the path is fixed to a specific drive or UNC share (Windows) or starts at
            /// the root (Unix), so it can't be resolved against the current directory or drive.
            /// </summary>
            public static bool IsPathFullyQualified(string path)
            {
                if (path == null) throw new ArgumentNullException(nameof(path));
                if (Path.DirectorySeparatorChar == '/') return path.StartsWith("/", StringComparison.Ordinal);
                if (path.Length < 2) return false;
                // \\server\share, \\?\ and \\.\ device paths are fully qualified.
                if (IsSeparator(path[0])) return path[1] == '?' || IsSeparator(path[1]);
                // C:\ is; C: and C:dir are relative to the drive's current directory.
                return path.Length >= 3 && path[1] == Path.VolumeSeparatorChar && IsSeparator(path[2]) &&
                    ((path[0] >= 'A' && path[0] <= 'Z') || (path[0] >= 'a' && path[0] <= 'z'));
            }
        }

        extension(StringSplitOptions)
        {
            /// <summary>
            /// Trims white space from each substring. Only the Split below understands it; the 4.8
            /// Split overloads reject the flag.
            /// </summary>
            public static StringSplitOptions TrimEntries => TrimEntriesFlag;
        }

        extension(string s)
        {
            /// <summary>
            /// Splits at each separator. With TrimEntries each part is trimmed, and with
            /// RemoveEmptyEntries the parts that are empty (after trimming, when both are given)
            /// are dropped.
            /// </summary>
            public string[] Split(char separator, StringSplitOptions options)
            {
                if ((options & ~(StringSplitOptions.RemoveEmptyEntries | TrimEntriesFlag)) != 0)
                    throw new ArgumentException("Value of flags is invalid.", nameof(options));
                if ((options & TrimEntriesFlag) == 0) return s.Split(new[] { separator }, options);
                bool removeEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
                var parts = new List<string>();
                foreach (string part in s.Split(new[] { separator }, StringSplitOptions.None))
                {
                    string trimmed = part.Trim();
                    if (removeEmpty && trimmed.Length == 0) continue;
                    parts.Add(trimmed);
                }
                return parts.ToArray();
            }
        }

        extension(HttpStatusCode)
        {
            /// <summary>HTTP 422: the request was well formed but its content can't be processed.</summary>
            public static HttpStatusCode UnprocessableEntity => (HttpStatusCode)422;

            /// <summary>HTTP 429: too many requests in a given time.</summary>
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }

        extension(DecompressionMethods)
        {
            /// <summary>
            /// Every decompression method the runtime supports; on 4.8 those are GZip and Deflate.
            /// </summary>
            public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        extension(Task task)
        {
            /// <summary>True when the task ran to completion, neither faulted nor cancelled.</summary>
            public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
        }

        extension<TKey, TValue>(ConcurrentDictionary<TKey, TValue> dictionary)
        {
            /// <summary>
            /// Removes the key only while it still maps to the given value (compared with the
            /// default equality comparer), atomically; true when the pair was removed.
            /// </summary>
            public bool TryRemove(KeyValuePair<TKey, TValue> item)
            {
                if (item.Key == null) throw new ArgumentNullException(nameof(item), "The key of the pair is null.");
                return ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Remove(item);
            }
        }

        extension(Interlocked)
        {
            /// <summary>
            /// Atomic read of a 64-bit field passed by readonly reference, as the newer signature
            /// takes it; reads the caller's field itself, not a copy.
            /// </summary>
            public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));
        }

        extension(Volatile)
        {
            /// <summary>
            /// Volatile read of a reference field passed by readonly reference, as the newer
            /// signature takes it; reads the caller's field itself, not a copy.
            /// </summary>
            public static T Read<T>(in T location) where T : class => Volatile.Read(ref Unsafe.AsRef(in location));
        }

        extension(GC)
        {
            /// <summary>Memory figures of the garbage-collected heap; see GCMemoryInfo.</summary>
            public static GCMemoryInfo GetGCMemoryInfo() => GCMemoryInfo.Capture();

            /// <summary>
            /// Bytes allocated over the process's lifetime, from the runtime's application-domain
            /// resource monitoring (switched on at the first call). A runtime without that
            /// monitoring (Mono) gives the current heap size, the part of it still held.
            /// </summary>
            public static long GetTotalAllocatedBytes(bool precise = false)
            {
                try
                {
                    if (!AppDomain.MonitoringIsEnabled) AppDomain.MonitoringIsEnabled = true;
                    return AppDomain.CurrentDomain.MonitoringTotalAllocatedMemorySize;
                }
                catch (NotImplementedException)
                {
                    return GC.GetTotalMemory(false);
                }
            }
        }

        extension(GCCollectionMode)
        {
            /// <summary>
            /// A collection that gives back as much memory as it can. 4.8 accepts only Default,
            /// Forced and Optimized, so this is Forced; the caller's blocking and compacting
            /// arguments and the large object heap compaction setting do the rest.
            /// </summary>
            public static GCCollectionMode Aggressive => GCCollectionMode.Forced;
        }

        extension(TimeZoneInfo)
        {
            /// <summary>
            /// Maps a Windows time zone id to its IANA id for the default territory, through the
            /// CLDR table of the TimeZoneConverter package; false for an id it does not know.
            /// </summary>
            public static bool TryConvertWindowsIdToIanaId(string windowsId, out string ianaId)
            {
                if (windowsId == null) throw new ArgumentNullException(nameof(windowsId));
                if (TZConvert.TryWindowsToIana(windowsId, out string found))
                {
                    ianaId = found;
                    return true;
                }
                ianaId = null;
                return false;
            }
        }

        extension(Application)
        {
            /// <summary>
            /// Sets the process's DPI awareness before any window is created. False when it was
            /// already set (for example by the manifest) or the system does not offer the call.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode)
            {
                try
                {
                    // The DPI_AWARENESS_CONTEXT handles are -1 (unaware) to -5 (unaware, GDI scaled).
                    IntPtr context = highDpiMode switch
                    {
                        HighDpiMode.DpiUnaware => new IntPtr(-1),
                        HighDpiMode.SystemAware => new IntPtr(-2),
                        HighDpiMode.PerMonitor => new IntPtr(-3),
                        HighDpiMode.PerMonitorV2 => new IntPtr(-4),
                        HighDpiMode.DpiUnawareGdiScaled => new IntPtr(-5),
                        _ => throw new ArgumentOutOfRangeException(nameof(highDpiMode)),
                    };
                    try
                    {
                        return SetProcessDpiAwarenessContext(context);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        // Before Windows 10 1703 only system awareness can be asked for.
                        return highDpiMode != HighDpiMode.DpiUnaware && highDpiMode != HighDpiMode.DpiUnawareGdiScaled && SetProcessDPIAware();
                    }
                }
                catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
                {
                    return false;
                }
            }
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        private static bool IsSeparator(char c) => c == '\\' || c == '/';
    }
}

namespace System
{
    /// <summary>
    /// Memory figures of the garbage-collected heap. The 4.8 runtime keeps no committed,
    /// fragmentation or per-generation figures, so the heap size stands for the committed bytes,
    /// fragmentation reads 0 and GenerationInfo is empty; the memory load comes from the machine's
    /// physical memory, with the high-load threshold at the collector's default 90 % of it.
    /// </summary>
    internal readonly struct GCMemoryInfo
    {
        private readonly GCGenerationInfo[] _generationInfo;

        private GCMemoryInfo(long heapSizeBytes, long totalAvailableMemoryBytes, long memoryLoadBytes)
        {
            HeapSizeBytes = heapSizeBytes;
            TotalCommittedBytes = heapSizeBytes;
            FragmentedBytes = 0;
            TotalAvailableMemoryBytes = totalAvailableMemoryBytes;
            MemoryLoadBytes = memoryLoadBytes;
            HighMemoryLoadThresholdBytes = totalAvailableMemoryBytes / 10 * 9;
            _generationInfo = Array.Empty<GCGenerationInfo>();
        }

        /// <summary>Bytes the heap holds now.</summary>
        public long HeapSizeBytes { get; }

        /// <summary>Committed heap bytes; on 4.8 the heap size.</summary>
        public long TotalCommittedBytes { get; }

        /// <summary>Free space inside the heap; 4.8 reports none.</summary>
        public long FragmentedBytes { get; }

        /// <summary>Physical memory of the machine.</summary>
        public long TotalAvailableMemoryBytes { get; }

        /// <summary>Physical memory in use on the machine.</summary>
        public long MemoryLoadBytes { get; }

        /// <summary>Memory load above which the collector counts memory as tight.</summary>
        public long HighMemoryLoadThresholdBytes { get; }

        /// <summary>Per-generation sizes; empty on 4.8, which does not report them.</summary>
        public ReadOnlySpan<GCGenerationInfo> GenerationInfo => _generationInfo;

        /// <summary>Reads the figures as they stand now.</summary>
        internal static GCMemoryInfo Capture()
        {
            var computer = new Microsoft.VisualBasic.Devices.ComputerInfo();
            long total = (long)computer.TotalPhysicalMemory;
            long available = (long)computer.AvailablePhysicalMemory;
            return new GCMemoryInfo(GC.GetTotalMemory(false), total, Math.Max(0L, total - available));
        }
    }

    /// <summary>Sizes of one heap generation before and after the last collection.</summary>
    internal readonly struct GCGenerationInfo
    {
        /// <summary>Size before the collection.</summary>
        public long SizeBeforeBytes { get; }

        /// <summary>Fragmentation before the collection.</summary>
        public long FragmentationBeforeBytes { get; }

        /// <summary>Size after the collection.</summary>
        public long SizeAfterBytes { get; }

        /// <summary>Fragmentation after the collection.</summary>
        public long FragmentationAfterBytes { get; }
    }
}

namespace System.Windows.Forms
{
    /// <summary>How a WinForms program asks Windows to handle display scaling.</summary>
    internal enum HighDpiMode
    {
        /// <summary>Not DPI aware; Windows scales the bitmap.</summary>
        DpiUnaware = 0,
        /// <summary>Aware of the primary display's DPI at start.</summary>
        SystemAware = 1,
        /// <summary>Aware of each display's DPI.</summary>
        PerMonitor = 2,
        /// <summary>Per-display awareness with child window and dialog scaling.</summary>
        PerMonitorV2 = 3,
        /// <summary>Unaware, with GDI content scaled sharply.</summary>
        DpiUnawareGdiScaled = 4,
    }
}

namespace System.Security.Cryptography
{
    /// <summary>
    /// AES in Galois/Counter Mode, on the BouncyCastle engine: authenticated decryption of a
    /// ciphertext with its tag and associated data. Only the members the connector calls.
    /// </summary>
    internal sealed class AesGcm : IDisposable
    {
        private readonly byte[] _key;
        private readonly int _tagSizeInBytes;

        /// <summary>Takes a 16, 24 or 32 byte key and the tag size (12 to 16 bytes) every call uses.</summary>
        public AesGcm(byte[] key, int tagSizeInBytes)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            if (key.Length != 16 && key.Length != 24 && key.Length != 32)
                throw new CryptographicException("Specified key is not a valid size for this algorithm.");
            if (tagSizeInBytes < 12 || tagSizeInBytes > 16)
                throw new ArgumentException("The specified tag is not a valid size for this algorithm.", nameof(tagSizeInBytes));
            _key = (byte[])key.Clone();
            _tagSizeInBytes = tagSizeInBytes;
        }

        /// <summary>
        /// Decrypts ciphertext into plaintext (of the same length) after checking the tag over the
        /// ciphertext and associated data; a wrong tag clears plaintext and throws.
        /// </summary>
        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag,
            Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
        {
            if (nonce.Length != 12)
                throw new ArgumentException("The specified nonce is not a valid size for this algorithm.", nameof(nonce));
            if (tag.Length != _tagSizeInBytes)
                throw new ArgumentException("The specified tag is not a valid size for this algorithm.", nameof(tag));
            if (plaintext.Length != ciphertext.Length)
                throw new ArgumentException("Plaintext and ciphertext must have the same length.", nameof(plaintext));

            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(false, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce.ToArray(), associatedData.ToArray()));
            byte[] input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            try
            {
                int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
                cipher.DoFinal(output, written);
            }
            catch (InvalidCipherTextException)
            {
                plaintext.Clear();
                throw new CryptographicException("The computed authentication tag did not match the input authentication tag.");
            }
            output.AsSpan(0, ciphertext.Length).CopyTo(plaintext);
        }

        /// <summary>Clears the key copy.</summary>
        public void Dispose() => Array.Clear(_key, 0, _key.Length);
    }
}
