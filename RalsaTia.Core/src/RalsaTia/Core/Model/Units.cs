namespace RalsaTia.Core.Model;

/// <summary>
/// Präzise Umrechnung zwischen den gängigen Einheiten. Intern werden alle
/// Längenangaben in DIP (Device Independent Pixels) geführt, also 1/96 Zoll.
/// </summary>
public static class Units
{
    // ------------------------------------------------------------------ DIP <-> twip
    //   1 Twip = 1/1440 Zoll,  1 DIP = 1/96 Zoll  =>  1 DIP = 15 twip

    public const double DipPerPoint = 1.3333333333333333; // 96/72

    /// <summary>
    /// 1440 / 96 = 15 twips per DIP, so 1440 twips give 96 DIP.
    /// </summary>
    public static double TwipsToDip(double twips) => twips / 15.0;
    /// <summary>
    /// Rounds to whole twips.
    /// </summary>
    public static long   DipToTwips(double dip)   => (long)Math.Round(dip * 15.0);

    /// <summary>
    /// 22 half-points are 11 pt, about 14.67 DIP.
    /// </summary>
    public static double HalfPointsToDip(double hp) => hp / 2.0 * DipPerPoint;
    public static int    DipToHalfPoints(double dip)  => (int)Math.Round(dip / DipPerPoint * 2.0);

    public static double PointsToDip(double pt) => pt * DipPerPoint;
    public static double DipToPoints(double dip) => dip / DipPerPoint;

    // ------------------------------------------------------------------ DIP <-> EMU (für Bilddimensionen)

    /// <summary>Ein DIP entspricht 9525 EMU (1 EMU = 1/914400 Zoll).</summary>
    public static double EmuToDip(long emu) => emu / 9525.0;
    /// <summary>
    /// 914400 / 96 = 9525 EMU per DIP; the result is rounded to whole EMU.
    /// </summary>
    public static long   DipToEmu(double dip) => (long)Math.Round(dip * 9525.0);

    // ------------------------------------------------------------------ DIP <-> mm / cm

    public static double MmToDip(double mm) => mm / 25.4 * 96.0;
    public static double DipToMm(double dip) => dip / 96.0 * 25.4;

    /// <summary>
    /// 1 cm is 10 mm, so 1 cm is about 37.8 DIP.
    /// </summary>
    public static double CmToDip(double cm) => MmToDip(cm * 10.0);
}
