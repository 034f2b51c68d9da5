/*
 * Holds the tick count of one millisecond, 10,000, used to convert millisecond timestamps.
 */
using System;

public static class PlayerState
{
    public const long ONE_MS_IN_TICKS = TimeSpan.TicksPerMillisecond;
}
