using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// The .NET 5+ members the client calls that .NET Framework 4.8 lacks, as static and
    /// extension members with the same names, so the callers compile unchanged for net48.
    /// </summary>
    internal static class NetFrameworkCompat
    {
        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;

            /// <summary>
            /// The running program's own file. Under Mono the process image is the mono runtime,
            /// so the entry assembly's location (the .exe) is taken first.
            /// </summary>
            public static string? ProcessPath
            {
                get
                {
                    var entry = Assembly.GetEntryAssembly()?.Location;
                    return !string.IsNullOrEmpty(entry) ? entry : Process.GetCurrentProcess().MainModule?.FileName;
                }
            }
        }

        extension(Enum)
        {
            public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T));
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        extension(string value)
        {
            public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);

            public bool StartsWith(char c) => value.Length > 0 && value[0] == c;

            public string[] Split(char separator, StringSplitOptions options)
            {
                IEnumerable<string> parts = value.Split(separator);
                if ((options & StringSplitOptions.TrimEntries) != 0)
                    parts = parts.Select(p => p.Trim());
                if ((options & StringSplitOptions.RemoveEmptyEntries) != 0)
                    parts = parts.Where(p => p.Length > 0);
                return parts.ToArray();
            }
        }

        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        extension(SHA256)
        {
            public static byte[] HashData(Stream source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }

            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(File)
        {
            public static Task WriteAllBytesAsync(string path, byte[] bytes)
            {
                File.WriteAllBytes(path, bytes);
                return Task.CompletedTask;
            }

            public static Task WriteAllTextAsync(string path, string contents, CancellationToken ct = default)
            {
                ct.ThrowIfCancellationRequested();
                File.WriteAllText(path, contents);
                return Task.CompletedTask;
            }

            public static void Move(string source, string destination, bool overwrite)
            {
                if (overwrite && File.Exists(destination))
                    File.Delete(destination);
                File.Move(source, destination);
            }
        }

        extension(HttpContent content)
        {
            public Task<string> ReadAsStringAsync(CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return content.ReadAsStringAsync();
            }

            public Task CopyToAsync(Stream stream, CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return content.CopyToAsync(stream);
            }
        }

        extension(Stream stream)
        {
            public Task<int> ReadAsync(Memory<byte> buffer)
            {
                if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
                    throw new NotSupportedException("Only array-backed buffers are supported.");
                return stream.ReadAsync(segment.Array!, segment.Offset, segment.Count);
            }

            public Task WriteAsync(ReadOnlyMemory<byte> buffer)
            {
                if (!MemoryMarshal.TryGetArray(buffer, out var segment))
                    throw new NotSupportedException("Only array-backed buffers are supported.");
                return stream.WriteAsync(segment.Array!, segment.Offset, segment.Count);
            }
        }

        extension(CryptoStream stream)
        {
            public Task FlushFinalBlockAsync(CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                stream.FlushFinalBlock();
                return Task.CompletedTask;
            }
        }

        extension(System.Windows.Forms.Application)
        {
            /// <summary>Marks the process DPI-aware on Windows; a no-op elsewhere.</summary>
            public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode)
            {
                if (mode == System.Windows.Forms.HighDpiMode.DpiUnaware)
                    return true;
                try { return SetProcessDPIAware(); }
                catch { return false; }
            }
        }

        extension(System.Windows.Forms.TextBox box)
        {
            /// <summary>Grey hint text shown while the box is empty (the Win32 cue banner).</summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text.Value : string.Empty;
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, new StrongBox<string>(value ?? string.Empty));
                    if (box.IsHandleCreated)
                        SetCueBanner(box);
                    else
                        box.HandleCreated += (_, _) => SetCueBanner(box);
                }
            }
        }

        private static readonly ConditionalWeakTable<System.Windows.Forms.TextBox, StrongBox<string>> Placeholders = new();

        private static void SetCueBanner(System.Windows.Forms.TextBox box)
        {
            try { SendMessage(box.Handle, 0x1501 /* EM_SETCUEBANNER */, (IntPtr)1, box.PlaceholderText); }
            catch { /* no user32 (Mono): the hint is not shown */ }
        }

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}

namespace System.Windows.Forms
{
    /// <summary>The .NET 5+ DPI modes for <see cref="Application.SetHighDpiMode"/>.</summary>
    internal enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}
