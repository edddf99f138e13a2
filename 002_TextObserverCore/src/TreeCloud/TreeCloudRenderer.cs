/*
 * Turns an SVG file into either a JPEG image or a one-page PDF with SkiaSharp. Each method checks
 * its paths, loads the SVG as a picture and sizes the output from the picture's cull rectangle. It
 * then redraws the picture shifted to the origin. The two methods share no state and can be called
 * in any order.
 */
using System;
using System.IO;
using SkiaSharp;
using Svg.Skia;

namespace TextObserver.Core.TreeCloud;

internal static class TreeCloudRenderer
{
    public static void RenderJpeg(string svgPath, string jpegPath, int quality)
    {
        if (string.IsNullOrWhiteSpace(svgPath))
        {
            throw new ArgumentException(AppText.Get("The source SVG path must not be empty."), nameof(svgPath));
        }

        if (string.IsNullOrWhiteSpace(jpegPath))
        {
            throw new ArgumentException(AppText.Get("The target JPEG path must not be empty."), nameof(jpegPath));
        }

        // Quality outside 1 to 100 is moved to the nearest end, so 0 becomes 1 and 150 becomes 100
        // before it reaches the encoder.
        var clampedQuality = Math.Clamp(quality, 1, 100);

        using var stream = File.OpenRead(svgPath);
        var svg = new SKSvg();
        var picture = svg.Load(stream) ?? throw new InvalidOperationException(AppText.Get("The SVG file could not be loaded."));
        var bounds = picture.CullRect;
        // Sizes are rounded up and kept at least one pixel, so bounds of 300.2 by 0 give a 301 by
        // 1 bitmap.
        var width = (int)Math.Ceiling(Math.Max(1, bounds.Width));
        var height = (int)Math.Ceiling(Math.Max(1, bounds.Height));

        using var bitmap = new SKBitmap(width, height, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        // JPEG stores no transparency, so the bitmap is filled white first and any area the
        // picture leaves uncovered comes out white.
        canvas.Clear(SKColors.White);
        // The cull rectangle need not start at the origin; shifting by its top-left corner places
        // the drawing inside the bitmap.
        canvas.Translate(-bounds.Left, -bounds.Top);
        canvas.DrawPicture(picture);
        canvas.Flush();

        using var image = SKImage.FromBitmap(bitmap);
        using var encodedData = image.Encode(SKEncodedImageFormat.Jpeg, clampedQuality) 
            ?? throw new InvalidOperationException(AppText.Get("The JPEG image could not be encoded."));

        File.WriteAllBytes(jpegPath, encodedData.ToArray());
    }

    public static void RenderPdf(string svgPath, string pdfPath)
    {
        if (string.IsNullOrWhiteSpace(svgPath))
        {
            throw new ArgumentException(AppText.Get("The source SVG path must not be empty."), nameof(svgPath));
        }

        if (string.IsNullOrWhiteSpace(pdfPath))
        {
            throw new ArgumentException(AppText.Get("The target PDF path must not be empty."), nameof(pdfPath));
        }

        using var stream = File.OpenRead(svgPath);
        var svg = new SKSvg();
        var picture = svg.Load(stream) ?? throw new InvalidOperationException(AppText.Get("The SVG file could not be loaded."));
        var bounds = picture.CullRect;
        var width = (int)Math.Ceiling(Math.Max(1, bounds.Width));
        var height = (int)Math.Ceiling(Math.Max(1, bounds.Height));

        using var document = SKDocument.CreatePdf(pdfPath)
            ?? throw new InvalidOperationException(AppText.Get("The PDF document could not be created."));
        // The page uses the same rounded size as the JPEG path. The canvas is disposed before
        // EndPage, and Close then writes the finished document.
        using (var canvas = document.BeginPage(width, height))
        {
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
            canvas.Flush();
        }
        document.EndPage();
        document.Close();
    }
}
