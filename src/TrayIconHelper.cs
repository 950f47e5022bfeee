/*
 * Renders the 32×32 tray icon with SkiaSharp: an indigo shield, a white checkmark and a
 * bottom-right status dot in the caller's colour. The result is PNG-encoded into a stream that
 * Avalonia loads as a WindowIcon. Only the dot colour varies between calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SkiaSharp;
using System.IO;

namespace NorvaNo.TrayAgent;

internal static class TrayIconHelper
{
    public static WindowIcon CreateStatusIcon(Color dotColor)
    {
        // Channels copy one-to-one, so the caller's alpha carries through to the dot.
        var skDotColor = new SKColor(dotColor.R, dotColor.G, dotColor.B, dotColor.A);
        using var bitmap = new SKBitmap(32, 32, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        
        canvas.Clear(SKColors.Transparent);

        // Shield fill
        using var shieldPaint = new SKPaint
        {
            Color = SKColor.Parse("#818CF8"),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        // The shield is a hexagon with its apex at (16,2), vertical sides at x 4 and 28 running
        // from y 11.2 to 19.2, and its lower point at (16,29).
        float centerX = 16, topY = 2, sideTopY = 11.2f, sideBottomY = 19.2f, bottomY = 29;
        float leftX = 4, rightX = 28;

        using var pathBuilder = new SKPathBuilder();
        pathBuilder.MoveTo(centerX, topY);
        pathBuilder.LineTo(rightX, sideTopY);
        pathBuilder.LineTo(rightX, sideBottomY);
        pathBuilder.LineTo(centerX, bottomY);
        pathBuilder.LineTo(leftX, sideBottomY);
        pathBuilder.LineTo(leftX, sideTopY);
        pathBuilder.Close();
        
        using var shieldPath = pathBuilder.Snapshot();
        canvas.DrawPath(shieldPath, shieldPaint);

        // Simple white checkmark inside the shield
        using var checkPaint = new SKPaint
        {
            Color = SKColors.White,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2.5f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        };

        using var checkPathBuilder = new SKPathBuilder();
        // The check goes 4px down-right from (10,16) to (14,20), then up-right to (22,12), drawn
        // with round caps and joins.
        checkPathBuilder.MoveTo(10, 16);
        checkPathBuilder.LineTo(14, 20);
        checkPathBuilder.LineTo(22, 12);
        
        using var checkPath = checkPathBuilder.Snapshot();
        canvas.DrawPath(checkPath, checkPaint);

        // Bottom right status dot (32x32 grid)
        float dotX = 25.5f, dotY = 25.5f;
        
        // Draw dark shadow underlay
        using var dotShadowPaint = new SKPaint
        {
            Color = SKColor.Parse("#18181B"),
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        // This radius-6 dark disc under the radius-4.5 coloured dot leaves a 1.5px ring that
        // separates the dot from the shield.
        canvas.DrawCircle(dotX, dotY, 6, dotShadowPaint);

        // Draw active colored dot
        using var dotPaint = new SKPaint
        {
            Color = skDotColor,
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };
        canvas.DrawCircle(dotX, dotY, 4.5f, dotPaint);

        using var img = SKImage.FromBitmap(bitmap);
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream();
        data.SaveTo(stream);
        // Rewinds the stream after SaveTo, so WindowIcon reads the PNG from its first byte instead
        // of from the end.
        stream.Position = 0;

        return new WindowIcon(stream);
    }
}
