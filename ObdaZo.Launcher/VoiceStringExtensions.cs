/*
 * Returns the fallback whenever a string is null, empty or only whitespace.
 */
namespace ObdaZo.Launcher;

internal static class VoiceStringExtensions
{
    public static string IfBlank(this string? value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value;
}
