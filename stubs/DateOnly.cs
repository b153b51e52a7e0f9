// Stand-in for System.DateOnly, which .NET Framework 4.8 lacks and no served package brings to it.
// Compiled into the net48 build only; it holds just the members the code calls.
using System.Globalization;

namespace System;

public readonly struct DateOnly : IEquatable<DateOnly>, IComparable<DateOnly>, IFormattable
{
    private DateOnly(int dayNumber) => DayNumber = dayNumber;

    /// <summary>Days since 0001-01-01.</summary>
    public int DayNumber { get; }

    public static DateOnly FromDateTime(DateTime dateTime) => new((int)(dateTime.Date.Ticks / TimeSpan.TicksPerDay));

    /// <summary>
    /// The style is passed to DateTime.TryParseExact unchecked, so this stub accepts styles such as
    /// AssumeLocal, which .NET's DateOnly.TryParseExact rejects with an ArgumentException.
    /// </summary>
    public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
    {
        var ok = DateTime.TryParseExact(s, format, provider, style, out var dt);
        result = ok ? FromDateTime(dt) : default;
        return ok;
    }

    private DateTime ToDateTime() => new(DayNumber * TimeSpan.TicksPerDay);

    public string ToString(string? format, IFormatProvider? provider) => ToDateTime().ToString(format ?? "d", provider);

    public override string ToString() => ToString(null, null);

    public bool Equals(DateOnly other) => DayNumber == other.DayNumber;
    public override bool Equals(object? obj) => obj is DateOnly other && Equals(other);
    public override int GetHashCode() => DayNumber;
    public int CompareTo(DateOnly other) => DayNumber.CompareTo(other.DayNumber);

    public static bool operator ==(DateOnly a, DateOnly b) => a.DayNumber == b.DayNumber;
    public static bool operator !=(DateOnly a, DateOnly b) => a.DayNumber != b.DayNumber;
    public static bool operator <(DateOnly a, DateOnly b) => a.DayNumber < b.DayNumber;
    public static bool operator >(DateOnly a, DateOnly b) => a.DayNumber > b.DayNumber;
    public static bool operator <=(DateOnly a, DateOnly b) => a.DayNumber <= b.DayNumber;
    public static bool operator >=(DateOnly a, DateOnly b) => a.DayNumber >= b.DayNumber;
}
