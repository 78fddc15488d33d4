/*
 * Shows the phone's picture: Update copies the newest frame from a FrameStore into a bitmap,
 * Render draws it scaled to fit and centred, MapToPhone turns a position on the control into
 * phone video coordinates, and SavePng writes the current picture to a file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZenbeLix.Core;

namespace ZenbeLix.Ui;

public sealed class VideoView : Control
{
    private WriteableBitmap? _bitmap;
    private FrameStore? _store;
    private long _seenVersion;

    public VideoView()
    {
        Focusable = true;
        ClipToBounds = true;
    }

    public bool HasPicture => _bitmap is not null;

    public PixelSize PictureSize => _bitmap?.PixelSize ?? default;

    /// <summary>Наибольший размер с пропорциями картинки, вмещающийся в area.</summary>
    public static Size Fit(Size area, int width, int height)
    {
        if (width <= 0 || height <= 0) return area;
        double scale = Math.Min(area.Width / width, area.Height / height);
        return new Size(width * scale, height * scale);
    }

    /// <summary>Забирает новый кадр; false — нового кадра нет.</summary>
    public unsafe bool Update(FrameStore frames)
    {
        if (!ReferenceEquals(frames, _store)) { _store = frames; _seenVersion = 0; }
        bool copied = frames.TryRead(_seenVersion, (pixels, width, height) =>
        {
            if (_bitmap is null || _bitmap.PixelSize.Width != width || _bitmap.PixelSize.Height != height)
            {
                _bitmap?.Dispose();
                _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            }
            using var target = _bitmap.Lock();
            for (int row = 0; row < height; row++)
                Buffer.MemoryCopy((byte*)pixels + (long)row * width * 4, (byte*)target.Address + (long)row * target.RowBytes,
                                  target.RowBytes, width * 4);
        }, out _seenVersion);
        if (copied) InvalidateVisual();
        return copied;
    }

    public void Clear()
    {
        _bitmap?.Dispose();
        _bitmap = null;
        _store = null;
        _seenVersion = 0;
        InvalidateVisual();
    }

    public bool SavePng(string path)
    {
        if (_bitmap is null) return false;
        _bitmap.Save(path);
        return File.Exists(path);
    }

    /// <summary>Место картинки внутри элемента: по центру, с полями по краям.</summary>
    private Rect PictureRect()
    {
        var size = PictureSize;
        var fit = Fit(Bounds.Size, size.Width, size.Height);
        return new Rect((Bounds.Width - fit.Width) / 2, (Bounds.Height - fit.Height) / 2, fit.Width, fit.Height);
    }

    /// <summary>Точка на элементе → точка на видео телефона; false — мимо картинки.</summary>
    public bool MapToPhone(Point position, int phoneWidth, int phoneHeight, out int x, out int y)
    {
        x = y = 0;
        var rect = PictureRect();
        if (!HasPicture || rect.Width <= 0 || rect.Height <= 0 || !rect.Contains(position)) return false;
        x = Math.Clamp((int)((position.X - rect.X) * phoneWidth / rect.Width), 0, phoneWidth - 1);
        y = Math.Clamp((int)((position.Y - rect.Y) * phoneHeight / rect.Height), 0, phoneHeight - 1);
        return true;
    }

    public override void Render(DrawingContext context)
    {
        if (_bitmap is null) return;
        context.DrawImage(_bitmap, new Rect(_bitmap.Size), PictureRect());
    }
}
