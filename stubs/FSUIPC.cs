// Stand-in for the FSUIPC client library, which is not served here, and for the flight simulator
// behind it, which can't run here. The simulator's memory is the 64 KiB file fsuipc.sim in the
// working directory: Open fails while it is missing, Process writes the changed offsets to it and
// reads every offset back, and each write that changes its bytes and each control sent is logged
// as one line in fsuipc.log beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FSUIPC
{
    /// <summary>
    /// Simulator control numbers; the program casts its numbers to this type.
    /// </summary>
    public enum FsControl { }

    /// <summary>
    /// What Process needs of every offset, whatever its value type.
    /// </summary>
    public abstract class Offset
    {
        internal readonly int address;
        internal readonly int length;
        internal bool written;

        protected Offset(int address, int length)
        {
            this.address = address;
            this.length = length;
            FSUIPCConnection.Register(this);
        }

        internal abstract byte[] ToBytes();
        internal abstract void FromBytes(byte[] memory);
    }

    /// <summary>
    /// A value at an address of the simulator's memory: numbers little-endian, strings ASCII padded
    /// with zero bytes to their length.
    /// </summary>
    public class Offset<T> : Offset
    {
        private T value;

        public Offset(int address) : this(address, Marshal.SizeOf(typeof(T))) { }

        public Offset(int address, int length) : base(address, length) { }

        public T Value
        {
            get { lock (FSUIPCConnection.sync) return value; }
            set
            {
                lock (FSUIPCConnection.sync)
                {
                    this.value = value;
                    written = true;
                }
            }
        }

        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[length];
            object v = value;
            if (v is string)
            {
                Encoding.ASCII.GetBytes((string)v, 0, Math.Min(((string)v).Length, length), bytes, 0);
                return bytes;
            }
            long n = v is double ? BitConverter.DoubleToInt64Bits((double)v) : Convert.ToInt64(v);
            for (int i = 0; i < length; i++)
                bytes[i] = (byte)(n >> (8 * i));
            return bytes;
        }

        internal override void FromBytes(byte[] memory)
        {
            if (typeof(T) == typeof(string))
            {
                string s = Encoding.ASCII.GetString(memory, address, length);
                value = (T)(object)s.Split('\0')[0];
                return;
            }
            long n = 0;
            for (int i = length - 1; i >= 0; i--)
                n = (n << 8) | memory[address + i];
            if (typeof(T) == typeof(double))
                value = (T)(object)BitConverter.Int64BitsToDouble(n);
            else if (typeof(T) == typeof(short) || typeof(T) == typeof(int))
                value = (T)Convert.ChangeType((n << (64 - 8 * length)) >> (64 - 8 * length), typeof(T));
            else
                value = (T)Convert.ChangeType(n, typeof(T));
        }
    }

    public static class FSUIPCConnection
    {
        private const string simFile = "fsuipc.sim";
        private const string logFile = "fsuipc.log";
        private const int versionAddress = 0x3308;

        /// <summary>
        /// The simulator loop and the panel threads use the connection at once.
        /// </summary>
        internal static readonly object sync = new object();
        private static readonly List<Offset> offsets = new List<Offset>();

        public static bool IsOpen { get; private set; }

        /// <summary>
        /// The number in the simulator's version byte, read when the connection opens.
        /// </summary>
        public static int FlightSimVersionConnected { get; private set; }

        internal static void Register(Offset offset)
        {
            lock (sync) offsets.Add(offset);
        }

        public static void Open()
        {
            lock (sync)
            {
                if (!File.Exists(simFile))
                    throw new FileNotFoundException("no simulator running (" + simFile + " is missing)");
                FlightSimVersionConnected = File.ReadAllBytes(simFile)[versionAddress];
                IsOpen = true;
            }
        }

        public static void Close()
        {
            lock (sync) IsOpen = false;
        }

        /// <summary>
        /// Writes each offset set since the last call, then reads every offset back.
        /// </summary>
        public static void Process()
        {
            lock (sync)
            {
                if (!File.Exists(simFile))
                {
                    IsOpen = false;
                    throw new FileNotFoundException("the simulator has gone (" + simFile + " is missing)");
                }
                byte[] memory;
                using (FileStream fs = new FileStream(simFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    memory = new byte[fs.Length];
                    fs.Read(memory, 0, memory.Length);
                    foreach (Offset o in offsets)
                    {
                        if (!o.written) continue;
                        o.written = false;
                        byte[] bytes = o.ToBytes();
                        bool changed = false;
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            changed |= memory[o.address + i] != bytes[i];
                            memory[o.address + i] = bytes[i];
                        }
                        if (!changed) continue;
                        fs.Seek(o.address, SeekOrigin.Begin);
                        fs.Write(bytes, 0, bytes.Length);
                        Log("write 0x" + o.address.ToString("X4") + " " + BitConverter.ToString(bytes).Replace('-', ' '));
                    }
                }
                foreach (Offset o in offsets)
                    o.FromBytes(memory);
            }
        }

        public static void SendControlToFS(FsControl control, int parameter)
        {
            lock (sync)
            {
                if (!IsOpen)
                    throw new InvalidOperationException("not connected to a simulator");
                Log("control " + (int)control + " " + parameter);
            }
        }

        private static void Log(string line)
        {
            File.AppendAllText(logFile, line + "\n");
        }
    }
}
