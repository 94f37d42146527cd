using System;
using System.Globalization;

namespace Telvino.Update.UI.ViewModels.Utility;

/// <summary>
/// Formats lengths for the hanger configurator's query. The invariant culture is used because the
/// strings are parsed back that way.
/// </summary>
public static class UnitConversion
{
    public static string FeetToInchString(double feet)
    {
        return DoubleRoundToString(feet * 12);
    }

    public static string DoubleRoundToString(double value)
    {
        return Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);
    }
}
