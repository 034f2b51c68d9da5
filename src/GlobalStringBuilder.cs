/*
 * A single shared StringBuilder: clear it, append lines, then read the text back; the text stays
 * until the next Clear.
 */
using System.Text;

public static class GlobalStringBuilder
{
    private static readonly StringBuilder builder = new StringBuilder();

    public static void Clear() => builder.Clear();

    public static void AppendLine(string line) => builder.AppendLine(line);

    public new static string ToString() => builder.ToString();
}
