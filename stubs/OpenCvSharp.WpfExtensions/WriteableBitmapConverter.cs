// Stand-in for OpenCvSharp4.WpfExtensions (not served by the registry): only the members the desktop calls.
// Copies a Mat's pixels into a WPF WriteableBitmap (CV_8UC1 -> Gray8, CV_8UC3 -> Bgr24, CV_8UC4 -> Bgra32).
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions;

public static class WriteableBitmapConverter
{
    public static WriteableBitmap ToWriteableBitmap(this Mat src)
    {
        ArgumentNullException.ThrowIfNull(src);
        var bitmap = new WriteableBitmap(src.Width, src.Height, 96, 96, FormatFor(src.Type()), null);
        ToWriteableBitmap(src, bitmap);
        return bitmap;
    }

    public static void ToWriteableBitmap(Mat src, WriteableBitmap dst)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(dst);
        if (src.Width != dst.PixelWidth || src.Height != dst.PixelHeight)
            throw new ArgumentException("Mat and WriteableBitmap sizes differ.");
        if (FormatFor(src.Type()) != dst.Format)
            throw new ArgumentException($"Mat type {src.Type()} does not match bitmap format {dst.Format}.");

        int rowBytes = src.Width * src.ElemSize();
        using var continuous = src.IsContinuous() ? null : src.Clone();
        var source = continuous ?? src;
        dst.WritePixels(new Int32Rect(0, 0, src.Width, src.Height), source.Data, rowBytes * src.Height, rowBytes);
    }

    private static PixelFormat FormatFor(MatType type)
    {
        if (type == MatType.CV_8UC1) return PixelFormats.Gray8;
        if (type == MatType.CV_8UC3) return PixelFormats.Bgr24;
        if (type == MatType.CV_8UC4) return PixelFormats.Bgra32;
        // This stub maps only three 8-bit types and throws for all others; the real OpenCvSharp
        // converter also maps 16-bit and float types such as CV_16UC1 to Gray16.
        throw new ArgumentException($"Unsupported Mat type {type}.");
    }
}
