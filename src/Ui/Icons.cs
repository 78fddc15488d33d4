/*
 * Builds the panel icons once as static geometries. Most are parsed from fixed path strings. The
 * gear is generated in code as eight teeth around a centre ring, written as path text with
 * invariant number formatting and then parsed like the others.
 */
using System.Globalization;
using System.Text;
using Avalonia.Media;

namespace ZenbeLix.Ui;

/// <summary>Векторные значки панели: Назад, Домой, Обзор, телефон, камера и прочие.</summary>
public static class Icons
{
    public static readonly Geometry Back = Geometry.Parse("M15.5 5 L7 12 L15.5 19 Z");
    public static readonly Geometry Home = Geometry.Parse("M12 5.5 A6.5 6.5 0 1 0 12 18.5 A6.5 6.5 0 1 0 12 5.5 Z");
    public static readonly Geometry Recents = Geometry.Parse("M7.5 6 H16.5 A1.5 1.5 0 0 1 18 7.5 V16.5 A1.5 1.5 0 0 1 16.5 18 H7.5 A1.5 1.5 0 0 1 6 16.5 V7.5 A1.5 1.5 0 0 1 7.5 6 Z");
    public static readonly Geometry Phone = Geometry.Parse("M8.5 3 H15.5 A1.5 1.5 0 0 1 17 4.5 V19.5 A1.5 1.5 0 0 1 15.5 21 H8.5 A1.5 1.5 0 0 1 7 19.5 V4.5 A1.5 1.5 0 0 1 8.5 3 Z M10.5 18.3 H13.5");
    public static readonly Geometry PhoneOff = Geometry.Parse("M8.5 3 H15.5 A1.5 1.5 0 0 1 17 4.5 V19.5 A1.5 1.5 0 0 1 15.5 21 H8.5 A1.5 1.5 0 0 1 7 19.5 V4.5 A1.5 1.5 0 0 1 8.5 3 Z M3.5 20.5 L20.5 3.5");
    public static readonly Geometry Camera = Geometry.Parse("M4 8 H8 L9.5 6 H14.5 L16 8 H20 V18 H4 Z M12 10.3 A2.7 2.7 0 1 0 12 15.7 A2.7 2.7 0 1 0 12 10.3 Z");
    public static readonly Geometry Cable = Geometry.Parse("M9 3 V7 M15 3 V7 M7 7 H17 V11 A5 5 0 0 1 12 16 A5 5 0 0 1 7 11 Z M12 16 V21");
    public static readonly Geometry Warning = Geometry.Parse("M12 4 L21 19.5 H3 Z M12 10 V14.5 M12 16.8 V17.2");
    public static readonly Geometry Check = Geometry.Parse("M5 12.5 L10 17.5 L19 7");
    public static readonly Geometry Hand = Geometry.Parse("M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M8 12.5 L11 15.5 L16.5 9.5");
    public static readonly Geometry Mic = Geometry.Parse("M12 3 A3 3 0 0 0 9 6 V11 A3 3 0 0 0 15 11 V6 A3 3 0 0 0 12 3 Z M6 11 A6 6 0 0 0 18 11 M12 17 V20.5 M9 20.5 H15");
    public static readonly Geometry MicOff = Geometry.Parse("M12 3 A3 3 0 0 0 9 6 V11 A3 3 0 0 0 15 11 V6 A3 3 0 0 0 12 3 Z M6 11 A6 6 0 0 0 18 11 M12 17 V20.5 M9 20.5 H15 M4 4 L20 20");
    public static readonly Geometry Gear = BuildGear();

    /// <summary>
    /// The outline is one closed polygon centred on (12, 12). Each tooth has an inner corner at
    /// radius 7, two outer corners at radius 9.2, then another inner corner.
    /// </summary>
    private static Geometry BuildGear()
    {
        // восемь зубьев
        var sb = new StringBuilder();
        // Teeth are 45 degrees apart. Inner corners sit at ±0.28 of that step and outer corners at
        // ±0.16, so each tooth narrows outward. Tooth 0's first point lies at -12.6°, giving x =
        // 12 + 7·cos ≈ 18.831 and y = 12 + 7·sin ≈ 10.473.
        double step = Math.PI / 4;
        for (int i = 0; i < 8; i++)
        {
            double a = i * step;
            Append(sb, i == 0 ? 'M' : 'L', 12 + 7.0 * Math.Cos(a - step * 0.28), 12 + 7.0 * Math.Sin(a - step * 0.28));
            Append(sb, 'L', 12 + 9.2 * Math.Cos(a - step * 0.16), 12 + 9.2 * Math.Sin(a - step * 0.16));
            Append(sb, 'L', 12 + 9.2 * Math.Cos(a + step * 0.16), 12 + 9.2 * Math.Sin(a + step * 0.16));
            Append(sb, 'L', 12 + 7.0 * Math.Cos(a + step * 0.28), 12 + 7.0 * Math.Sin(a + step * 0.28));
        }
        // Closing after the last tooth joins it back to tooth 0. The second subpath, two half arcs
        // of radius 2.8 from (12, 9.2) to (12, 14.8) and back, draws the centre ring.
        sb.Append("Z ");
        sb.Append("M12 9.2 A2.8 2.8 0 1 0 12 14.8 A2.8 2.8 0 1 0 12 9.2 Z");
        return Geometry.Parse(sb.ToString());
    }

    /// <summary>
    /// Invariant culture keeps the dot as the decimal separator in any system language, since a
    /// comma would break the path syntax; values are rounded to three decimals.
    /// </summary>
    private static void Append(StringBuilder sb, char command, double x, double y)
        => sb.Append(string.Create(CultureInfo.InvariantCulture, $"{command}{x:0.###} {y:0.###} "));
}
