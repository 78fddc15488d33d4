/*
 * The OpenAL context part of AudioPlayer. Bind makes this player's context current on the calling
 * thread (per thread when the thread-local extension exists, else for the process), Release frees
 * the source, the buffers, the context and the device, and ReleaseThread lets a thread that is
 * about to end drop its context.
 */
namespace ZenbeLix.Core;

public sealed partial class AudioPlayer
{
    /// <summary>Делает контекст этого плеера текущим для вызывающего потока.</summary>
    private unsafe bool Bind()
    {
        var setThreadContext = SetThreadContextFunction();
        return setThreadContext != null ? setThreadContext(_context) != 0 : alcMakeContextCurrent(_context) != 0;
    }

    /// <summary>Освобождает источник, буферы, контекст и устройство — то, что успело открыться.</summary>
    private unsafe void Release()
    {
        if (_context != 0)
        {
            Bind();
            if (_source != 0)
            {
                uint source = _source;
                alSourceStop(source);
                alDeleteSources(1, &source);
                _source = 0;
            }
            foreach (var buffer in _allBuffers)
            {
                uint b = buffer;
                alDeleteBuffers(1, &b);
            }
            _allBuffers.Clear();
            _free.Clear();
            ReleaseThread();
            alcMakeContextCurrent(0);
            alcDestroyContext(_context);
            _context = 0;
        }
        if (_device != 0)
        {
            alcCloseDevice(_device);
            _device = 0;
        }
    }

    /// <summary>Снимает контекст OpenAL с текущего потока перед его завершением.</summary>
    public static unsafe void ReleaseThread()
    {
        if (!_resolverSet) return;
        try
        {
            var setThreadContext = SetThreadContextFunction();
            if (setThreadContext != null) setThreadContext(0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }
}
