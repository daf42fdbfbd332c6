/*
 * Converts a bearing in degrees to and from a whole degree plus signed hundredths, rounding halves
 * up and wrapping into one turn, and reads those hundredths from a record.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Torlavex.Play;

// An orchid's bearing is kept in two whole-number fields: "yaw", the nearest whole degree,
// and "yawFine", the hundredths of a degree it differs from that. A record without
// "yawFine" means 0.
public static class OrchidBearing
{
    // Splits a bearing in degrees into the nearest whole degree (0-359) and the signed
    // hundredths that remain.
    public static (int Yaw, int YawFine) SplitBearing(double degrees)
    {
        long hundredths = (long)Math.Floor(degrees * 100 + 0.5); // Math.Round would round halves to even
        hundredths = (hundredths % 36000 + 36000) % 36000;
        long yaw = (hundredths + 50) / 100;
        // A bearing that rounds up to 360 wraps to 0 with a negative remainder: 359.7 gives 35970
        // hundredths and yaw 360, hence (0, -30); the remainder always lies between -50 and 49.
        return ((int)(yaw % 360), (int)(hundredths - 100 * yaw));
    }

    // The bearing in degrees: the whole "yaw" with "yawFine" added in hundredths.
    public static float Bearing(int yaw, int yawFine) => yaw + yawFine / 100f;

    // The record's "yawFine" in hundredths of a degree; 0 for no record, one without a
    // positive whole "out", or one without a whole "yawFine".
    public static int YawFineOf(JToken record) =>
        record is null || !Decor.IsInt(record["out"], out var hours) || hours <= 0
        ? 0
        : Decor.IsInt(record["yawFine"], out var fine)
        ? (int)fine
        : 0;
}
