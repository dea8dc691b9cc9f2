using System;
using System.Runtime.InteropServices;

namespace LanmeLio.Extender {
    // Thin wrapper over the PDH counter API.  One query collects every counter added to it in a single call.
    // Not thread-safe.
    internal sealed class PdhQuery : IDisposable {
        /// <summary>
        /// NOCAP100 leaves readings above 100 unclamped, which matters for per-process CPU on
        /// machines with several cores.
        /// </summary>
        private const uint PDH_FMT_DOUBLE = 0x00000200, PDH_FMT_NOCAP100 = 0x00008000;
        /// <summary>
        /// Returned when the buffer is too small; the size argument then holds the number of bytes
        /// needed.
        /// </summary>
        private const uint PDH_MORE_DATA = 0x800007D2;
        /// <summary>
        /// The 24 bytes hold for 32- and 64-bit processes alike, because the value union is 8-byte
        /// aligned and so starts at offset 8 after either pointer size.
        /// </summary>
        private const int ItemSize = 24;    // sizeof(PDH_FMT_COUNTERVALUE_ITEM_W)

        /// <summary>
        /// CStatus is a 4-byte DWORD, but the union that follows holds a double, so it is aligned
        /// to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PDH_FMT_COUNTERVALUE {
            [FieldOffset(0)] public uint CStatus;
            [FieldOffset(8)] public double doubleValue;
        }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQuery(string dataSource, IntPtr userData, out IntPtr query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddCounter(IntPtr query, string path, IntPtr userData, out IntPtr counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);
        [DllImport("pdh.dll")] private static extern uint PdhGetFormattedCounterValue(IntPtr counter, uint format, out uint type, out PDH_FMT_COUNTERVALUE value);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);
        [DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

        private IntPtr query;
        private IntPtr buffer;      // reused every read, grown only when the result needs more room
        private uint bufferSize;

        private PdhQuery(IntPtr q) { query = q; }

        // Null rather than a thrown exception on a system where the query cannot be opened.
        public static PdhQuery Open() {
            try {
                IntPtr q;
                if (PdhOpenQuery(null, IntPtr.Zero, out q) != 0 || q == IntPtr.Zero) return null;
                return new PdhQuery(q);
            }
            catch (DllNotFoundException) { return null; }           // pdh.dll is inbox, but this build must not assume so
            catch (EntryPointNotFoundException) { return null; }
        }

        /// <summary>
        /// IntPtr.Zero on failure; Value and Each treat a zero counter as unreadable instead of
        /// throwing.
        /// </summary>
        public IntPtr Add(string path) {
            if (query == IntPtr.Zero) return IntPtr.Zero;
            IntPtr counter;
            try {
                // English counter paths resolve whatever the display language is.
                if (PdhAddEnglishCounter(query, path, IntPtr.Zero, out counter) == 0) return counter;
            }
            catch (EntryPointNotFoundException) {
                // Without the English entry point, fall back to the localized one.
                if (PdhAddCounter(query, path, IntPtr.Zero, out counter) == 0) return counter;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Rate counters need two collections before they give a valid reading.
        /// </summary>
        public bool Collect() {
            return query != IntPtr.Zero && PdhCollectQueryData(query) == 0;
        }

        // NaN rather than an exception when this one counter cannot be read: it covers just that reading.
        public double Value(IntPtr counter) {
            if (counter == IntPtr.Zero) return double.NaN;
            uint type;
            PDH_FMT_COUNTERVALUE val;
            uint err = PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, out type, out val);
            // Status 0 is valid data and 1 is new data; any other status means the number cannot
            // be used.
            if (err != 0 || (val.CStatus != 0 && val.CStatus != 1)) return double.NaN;
            return val.doubleValue;
        }

        // Callback rather than a returned list: the instance names point into our own buffer and go stale
        // the moment the next read reuses it, so copying them out is the only safe option anyway.
        public int Each(IntPtr counter, Action<string, double> callback) {
            if (counter == IntPtr.Zero) return -1;
            // The first call may pass a null buffer of size 0, which gets PDH_MORE_DATA and the
            // needed size.
            uint size = bufferSize, count;
            uint err = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
            if (err == PDH_MORE_DATA) {
                Grow(size);
                size = bufferSize;
                err = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buffer);
            }
            // If the retry also fails, for example because more instances appeared between the two
            // calls, the read is dropped and -1 returned.
            if (err != 0) return -1;
            int n = (int)count;
            for (int i = 0; i < n; i++) {
                IntPtr item = new IntPtr(buffer.ToInt64() + (long)i * ItemSize);
                uint status = (uint)Marshal.ReadInt32(item, 8);     // CStatus
                // 0 is a valid reading; 1 still carries a usable number.
                if (status != 0 && status != 1) continue;
                IntPtr namePtr = Marshal.ReadIntPtr(item, 0);       // szName
                double v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16));
                callback(namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(namePtr), v);
            }
            // The count includes items skipped for a bad status, so it can exceed the number of
            // callbacks.
            return n;
        }

        private void Grow(uint needed) {
            // Adds 4096 bytes of headroom and at least doubles, so a growing instance list rarely
            // forces another reallocation. For example, needing 10000 bytes from an empty buffer
            // allocates 14096.
            uint want = Math.Max(needed + 4096, bufferSize * 2);
            // Old contents are discarded, which is fine because the caller re-reads into the new
            // buffer.
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            buffer = Marshal.AllocHGlobal((int)want);
            bufferSize = want;
        }

        public void Dispose() {
            // Closing the query also releases every counter added to it, so any handles from Add
            // are invalid afterwards. Calling Dispose twice is harmless.
            if (query != IntPtr.Zero) { PdhCloseQuery(query); query = IntPtr.Zero; }
            if (buffer != IntPtr.Zero) { Marshal.FreeHGlobal(buffer); buffer = IntPtr.Zero; bufferSize = 0; }
        }
    }
}
