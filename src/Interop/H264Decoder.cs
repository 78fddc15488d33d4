/*
 * H.264 decoder over the native library galvinexcodec: Decode takes one packet in Annex-B form,
 * Width and Height give the last picture's size, and CopyBgra converts it into a BGRA buffer with
 * the given colour matrix (0 BT.601, 1 BT.709) and range. TryLoad checks once that the library
 * loads and is of the version this code was written for.
 */
using System.Runtime.InteropServices;
using ZenbeLix.Core;

namespace ZenbeLix.Interop;

public sealed unsafe class H264Decoder : IDisposable
{
    private const string Lib = "galvinexcodec";
    /// <summary>Версия интерфейса библиотеки, под которую написан этот код.</summary>
    private const int ExpectedVersion = 1;

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int gx_version();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern nint gx_create();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int gx_decode(nint decoder, byte* data, int length);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int gx_width(nint decoder);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int gx_height(nint decoder);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int gx_copy_bgra(nint decoder, byte* dst, int stride, int height, int matrix, int fullRange);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void gx_destroy(nint decoder);

    private nint _handle;

    public H264Decoder()
    {
        _handle = gx_create();
        if (_handle == 0) throw new InvalidOperationException(Lang.T("Декодер видео не создан", "Video decoder not created"));
    }

    /// <summary>Код ошибки последнего Decode; 0 — ошибки не было.</summary>
    public int LastError { get; private set; }

    public int Width => gx_width(_handle);
    public int Height => gx_height(_handle);

    /// <summary>Загружается ли библиотека и той ли она версии; problem объясняет отказ.</summary>
    public static bool TryLoad(out string? problem)
    {
        problem = null;
        try
        {
            int version = gx_version();
            if (version == ExpectedVersion) return true;
            problem = Lang.T("Неверная версия библиотеки galvinexcodec: ", "Wrong version of the galvinexcodec library: ") + version;
        }
        catch (DllNotFoundException) { problem = Lang.T("файла нет или он заблокирован", "the file is missing or blocked"); }
        catch (BadImageFormatException) { problem = Lang.T("файл для другого процессора", "the file is for another processor"); }
        catch (EntryPointNotFoundException) { problem = Lang.T("файл другой версии", "the file is of another version"); }
        Log.Error(Lang.T("Декодер видео не загружается", "The video decoder does not load") + ": " + problem);
        return false;
    }

    /// <summary>Передаёт пакет декодеру; true — получилась картинка.</summary>
    public bool Decode(ReadOnlySpan<byte> packet)
    {
        fixed (byte* data = packet)
        {
            int result = gx_decode(_handle, data, packet.Length);
            LastError = result < 0 ? result : 0;
            return result > 0;
        }
    }

    public bool CopyBgra(byte* dst, int stride, int height, int matrix, bool fullRange)
        => gx_copy_bgra(_handle, dst, stride, height, matrix, fullRange ? 1 : 0) == 0;

    public void Dispose()
    {
        if (_handle == 0) return;
        gx_destroy(_handle);
        _handle = 0;
    }
}
