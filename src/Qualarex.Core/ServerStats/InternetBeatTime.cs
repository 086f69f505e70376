/*
 * Converts an instant to its beat number (0 to 999) by shifting it to UTC+1, and tests the parity
 * of a beat or of its hundreds digit.
 */
namespace Qualarex.Core.ServerStats;

/// <summary>
/// Internet time: the day in 1000 beats, counted from midnight UTC+1.
/// </summary>
public static class InternetBeatTime
{
    /// <summary>
    /// One beat is 86.4 seconds (864,000,000 ticks of 100 ns), so 1000 beats make a day.
    /// </summary>
    private const long TicksPerBeat = 864_000_000L;

    public static int FromUtc(DateTimeOffset utcTime)
    {
        var biel = utcTime.ToUniversalTime().AddHours(1);
        return (int)(biel.TimeOfDay.Ticks / TicksPerBeat);
    }

    public static bool IsEven(int beat)
    {
        if (beat < 0 || beat > 999)
            throw new ArgumentOutOfRangeException(nameof(beat));
        return beat % 2 == 0;
    }

    public static bool IsHundredsDigitEven(int beat)
    {
        if (beat < 0 || beat > 999)
            throw new ArgumentOutOfRangeException(nameof(beat));
        return beat / 100 % 2 == 0;
    }
}
