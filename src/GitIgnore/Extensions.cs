/*
 * Adds Preappend overloads to StringBuilder that mirror the Append family but insert at index 0,
 * so the value goes in front of the existing content. Each one returns the same builder, so calls
 * can be chained. Chained calls therefore come out in reverse order: new
 * StringBuilder("c").Preappend("b").Preappend('a') gives "abc".
 */
using System.Text;

namespace Belveza.Development.GitIgnore;

/// <summary>
/// Internal extension methods on <see cref="StringBuilder"/> providing a
/// Preappend counterpart to the standard Append family.
/// </summary>
internal static class Extensions
{
    /// <summary>
    /// The repeated character is built as a separate string first, so a repeatCount of 0 inserts
    /// nothing and a negative count throws from the string constructor.
    /// </summary>
    internal static StringBuilder Preappend(this StringBuilder builder, char value, int repeatCount)
        => builder.Insert(0, new string(value, repeatCount));

    internal static StringBuilder Preappend(this StringBuilder builder, bool value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, char value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, ulong value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, uint value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, byte value)
        => builder.Insert(0, value);

    /// <summary>
    /// Every insert at index 0 shifts all existing characters, so a long series of prepends costs
    /// more than the same series of appends.
    /// </summary>
    internal static StringBuilder Preappend(this StringBuilder builder, string value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, float value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, ushort value)
        => builder.Insert(0, value);

    /// <summary>
    /// C# overload resolution uses this object overload only when no more specific overload
    /// matches, and the value is inserted as its ToString text.
    /// </summary>
    internal static StringBuilder Preappend(this StringBuilder builder, object value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, char[] value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, sbyte value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, decimal value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, short value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, int value)
        => builder.Insert(0, value);

    internal static StringBuilder Preappend(this StringBuilder builder, long value)
        => builder.Insert(0, value);

    /// <summary>
    /// As with the other numeric overloads, StringBuilder.Insert formats the number with the
    /// current culture, so the decimal separator can vary.
    /// </summary>
    internal static StringBuilder Preappend(this StringBuilder builder, double value)
        => builder.Insert(0, value);
}
