// Part of the stand-in for the Windows Runtime Bluetooth API and the devices; see Devices.cs.

using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>An operation that delivers a result later; awaited or turned into a Task as in the real API.</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> Task { get; } = task;

        public static AsyncOperation<TResult> Done(TResult result) => new(System.Threading.Tasks.Task.FromResult(result));
    }
}

namespace System
{
    /// <summary>What System.Runtime.WindowsRuntime adds: awaiting an operation and AsTask().</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// The real AsTask wraps any IAsyncOperation, but this stub only casts to its own
        /// AsyncOperation, so any other implementation throws InvalidCastException here.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => ((AsyncOperation<TResult>)source).Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly MemoryStream _bytes = new();

        public void WriteBytes(byte[] value) => _bytes.Write(value, 0, value.Length);

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(_bytes.ToArray());
            _bytes.SetLength(0);
            return buffer;
        }

        public void Dispose() => _bytes.Dispose();
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] _data;
        private int _position;

        private DataReader(byte[] data) => _data = data;

        public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Data);

        public uint UnconsumedBufferLength => (uint)(_data.Length - _position);

        public void ReadBytes(byte[] value)
        {
            Array.Copy(_data, _position, value, 0, value.Length);
            _position += value.Length;
        }

        public void Dispose()
        {
        }
    }
}
