/*
 * Cleans user text before use. Single-line fields lose invisible format characters and have each
 * run of whitespace or control characters collapsed to one space. Moderation messages keep their
 * line breaks. Both paths trim the result and then cap its length through Limit.
 */
using System.Globalization;
using System.Text;

namespace ZENVEVAN.Core.Security;

/// <summary>
/// Очистка пользовательского ввода: обрезка пробелов, удаление управляющих и невидимых символов,
/// ограничение длины. Пустой результат означает недопустимый ввод.
/// </summary>
public static class InputSanitizer
{
    private const int TeacherNameMaxLength = 150;
    private const int WorkTypeNameMaxLength = 150;
    private const int TeacherFieldMaxLength = 500;
    private const int ModerationMessageMaxLength = 4000;

    public static string SanitizeTeacherName(string? value) => SanitizeSingleLine(value, TeacherNameMaxLength);

    public static string SanitizeWorkTypeName(string? value) => SanitizeSingleLine(value, WorkTypeNameMaxLength);

    /// <summary>Должность, факультет, а также структура типа работы.</summary>
    public static string SanitizeTeacherField(string? value) => SanitizeSingleLine(value, TeacherFieldMaxLength);

    /// <summary>Многострочный текст: переводы строк сохраняются (в виде \n), прочие управляющие символы удаляются.</summary>
    public static string SanitizeModerationMessage(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        // CRLF is replaced first, so a Windows line ending becomes one \n rather than two.
        var normalized = value.Replace("\r\n", "\n").Replace('\r', '\n');
        var builder = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            // \n and \t are control characters, so they are checked before IsStripped, which would
            // otherwise drop them.
            if (c == '\n')
                builder.Append(c);
            else if (c == '\t')
                builder.Append(' ');
            else if (!IsStripped(c))
                builder.Append(c);
        }

        return Limit(builder.ToString().Trim(), ModerationMessageMaxLength);
    }

    /// <summary>Управляющие символы превращаются в пробел, серии пробелов — в один пробел.</summary>
    private static string SanitizeSingleLine(string? value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var builder = new StringBuilder(value.Length);
        var previousSpace = false;
        foreach (var c in value)
        {
            if (char.GetUnicodeCategory(c) == UnicodeCategory.Format)
                continue;

            // Example: "a\t\n  b" becomes "a b", because the tab, the newline and the two spaces
            // form one run.
            var isSpace = char.IsWhiteSpace(c) || char.IsControl(c);
            if (isSpace)
            {
                if (!previousSpace)
                    builder.Append(' ');
                previousSpace = true;
                continue;
            }

            builder.Append(c);
            previousSpace = false;
        }

        return Limit(builder.ToString().Trim(), maxLength);
    }

    private static bool IsStripped(char c) =>
        char.IsControl(c) || char.GetUnicodeCategory(c) == UnicodeCategory.Format;

    private static string Limit(string value, int maxLength)
    {
        if (value.Length <= maxLength)
            return value;

        // Example: a 160-character value with limit 150 keeps indices 0–149; if index 149 is a
        // high surrogate, 149 characters remain, and then trailing spaces are trimmed.
        var cut = value[..maxLength];
        // Не оставлять половину суррогатной пары.
        if (char.IsHighSurrogate(cut[^1]))
            cut = cut[..^1];
        return cut.TrimEnd();
    }
}
