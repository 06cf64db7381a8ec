// Stand-in for Unity Netcode's FastBufferWriter / FastBufferReader (not the real package): a managed
// byte buffer with a position. Like the real ones they are handles: copies share one buffer and position.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        sealed class State { public byte[] Bytes; public int Position; public int MaxSize; }
        readonly State state;

        /// <summary>A writer holding <paramref name="size"/> bytes, growing up to <paramref name="maxSize"/> if that is larger.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            state = new State { Bytes = new byte[size], MaxSize = Math.Max(size, maxSize) };
        }

        State Live => state?.Bytes != null ? state : throw new ObjectDisposedException(nameof(FastBufferWriter));

        Span<byte> Reserve(int count)
        {
            var s = Live;
            if (count > s.MaxSize - s.Position)
                throw new OverflowException("Writing past the end of the buffer.");
            if (count > s.Bytes.Length - s.Position)
                Array.Resize(ref s.Bytes, (int)Math.Min(s.MaxSize, Math.Max(s.Position + (long)count, s.Bytes.Length * 2L)));
            var span = s.Bytes.AsSpan(s.Position, count);
            s.Position += count;
            return span;
        }

        /// <summary>Writes a plain value (int, float, …) in this machine's byte order.</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in value);

        /// <summary>Writes <paramref name="size"/> bytes (all from <paramref name="offset"/> on when -1).</summary>
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            var source = value.AsSpan(offset, size < 0 ? value.Length - offset : size);
            source.CopyTo(Reserve(source.Length));
        }

        public void Dispose() { if (state != null) state.Bytes = null; }

        /// <summary>Stand-in only: the bytes written so far.</summary>
        internal byte[] ToArray() => Live.Bytes.AsSpan(0, Live.Position).ToArray();
    }

    public struct FastBufferReader
    {
        sealed class State { public byte[] Bytes; public int Position; }
        readonly State state;

        internal FastBufferReader(byte[] bytes) { state = new State { Bytes = bytes }; }

        public int Length => state.Bytes.Length;
        public int Position => state.Position;

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            if (count > Length - Position) throw new OverflowException("Reading past the end of the buffer.");
            var span = state.Bytes.AsSpan(state.Position, count);
            state.Position += count;
            return span;
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        /// <summary>Reads <paramref name="size"/> bytes into <paramref name="value"/> from <paramref name="offset"/> on.</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            value ??= new byte[offset + size];
            if (offset < 0 || size > value.Length - offset) throw new ArgumentException("The array is too small.");
            Take(size).CopyTo(value.AsSpan(offset));
        }
    }
}
