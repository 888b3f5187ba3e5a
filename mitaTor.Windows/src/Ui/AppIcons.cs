/*
 * Builds two solid 16x16 square icons once, green for connected and gray for disconnected, from
 * bitmaps drawn in memory.
 */
namespace mitaTor.Windows.Ui;

/// <summary>Zastępcze ikony (jednolite kwadraty) dla stanu połączenia.</summary>
internal static class AppIcons
{
    public static Icon Connected { get; } = Kwadrat(Color.SeaGreen);

    public static Icon Disconnected { get; } = Kwadrat(Color.Gray);

    private static Icon Kwadrat(Color kolor)
    {
        using var obraz = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(obraz))
        {
            g.Clear(kolor);
        }

        return Icon.FromHandle(obraz.GetHicon());
    }
}
