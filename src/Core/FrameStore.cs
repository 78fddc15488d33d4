/*
 * The latest decoded picture, shared between the video thread and the UI thread. The video thread
 * writes into a back buffer between BeginWrite and EndWrite; EndWrite swaps it to the front under
 * the lock, and the UI thread copies the front buffer out with TryRead.
 */
using System.Runtime.InteropServices;

namespace ZenbeLix.Core;

public sealed unsafe class FrameStore : IDisposable
{
    readonly object _lock = new();
    byte* _back;
    byte* _front;
    int _backBytes, _frontBytes;
    int _width, _height;
    bool _disposed;

    /// <summary>Grows with each write, so a reader sees whether a new picture arrived.</summary>
    public long Version { get; private set; }

    /// <summary>A BGRA buffer of width × height; null once disposed.</summary>
    public byte* BeginWrite(int width, int height)
    {
        lock (_lock)
        {
            if (_disposed) return null;
            int bytes = width * height * 4;
            if (_backBytes < bytes)
            {
                NativeMemory.Free(_back);
                _back = (byte*)NativeMemory.Alloc((nuint)bytes);
                _backBytes = bytes;
            }
            return _back;
        }
    }

    public void EndWrite(int width, int height)
    {
        lock (_lock)
        {
            if (_disposed) return;
            var written = _back;
            _back = _front;
            _front = written;
            (_backBytes, _frontBytes) = (_frontBytes, _backBytes);
            _width = width;
            _height = height;
            Version++;
        }
    }

    /// <summary>
    /// Hands the newest picture to copy while the lock is held, when it is newer than seenVersion.
    /// </summary>
    public bool TryRead(long seenVersion, Action<IntPtr, int, int> copy, out long version)
    {
        lock (_lock)
        {
            version = Version;
            if (_disposed || Version == 0 || Version == seenVersion) return false;
            copy((IntPtr)_front, _width, _height);
            return true;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            NativeMemory.Free(_back);
            NativeMemory.Free(_front);
            _back = _front = null;
        }
    }
}
