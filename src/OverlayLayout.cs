/*
 * Holds saved overlay positions and sizes and clamps positions and font sizes to usable ranges.
 */
namespace AionMeter;

// Keeps a restored overlay visible on the current monitor layout.
public class OverlayLayout
{
    public double? DpsLeft { get; set; }
    public double? DpsTop { get; set; }
    public double? DpsWidth { get; set; }
    public double? DpsHeight { get; set; }
    public double? NetworkLeft { get; set; }
    public double? NetworkTop { get; set; }

    /// <summary>
    /// With start 0, span 1920 and size 200, the maximum is 1720; a non-finite value becomes start.
    /// </summary>
    public static double Clamp(double value, double start, double span, double size)
        => Math.Clamp(double.IsFinite(value) ? value : start, start, Math.Max(start, start + span - size));
    /// <summary>
    /// Limits font size to 10 through 20, and a non-finite value gives 12.
    /// </summary>
    public static double Font(double value) => double.IsFinite(value) ? Math.Clamp(value, 10, 20) : 12;
}
