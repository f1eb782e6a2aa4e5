// Stands in for the day-picture server, api.daypicture.example: /{layout}/{size}/{offset}/{style}.jpg is a
// size x size JPEG of the date at UTC now plus offset minutes, light on dark. Kestrel logs each request.
using SkiaSharp;

var app = WebApplication.Create(args);
app.MapGet("/{layout}/{size:int}/{offset:int}/{style}.jpg", (int size, int offset) => {
    var day = DateTime.UtcNow.AddMinutes(offset);
    using var surface = SKSurface.Create(new SKImageInfo(size, size));
    surface.Canvas.Clear(SKColors.MidnightBlue);
    using var paint = new SKPaint { Color = SKColors.LightYellow, IsAntialias = true };
    using var font = new SKFont(SKTypeface.Default, size / 8f);
    surface.Canvas.DrawText(day.ToString("yyyy-MM-dd"), size / 2f, size * 0.45f, SKTextAlign.Center, font, paint);
    surface.Canvas.DrawText(day.ToString("dddd"), size / 2f, size * 0.65f, SKTextAlign.Center, font, paint);
    using var image = surface.Snapshot();
    return Results.File(image.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray(), "image/jpeg");
});
app.Run();
