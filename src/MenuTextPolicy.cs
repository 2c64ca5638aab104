/*
 * Small stateless checks used when deciding how menu text is handled. One tests whether two
 * rectangles intersect, one spots technical values, one flags protected object names, and one
 * splits identifier-style strings into words.
 */
using System;
using System.Text.RegularExpressions;

namespace ValheimModsFrench
{
    public static class MenuTextPolicy
    {
        public static bool RectanglesOverlap(float left, float bottom, float right, float top,
            float xMin, float yMin, float xMax, float yMax)
        {
            // The comparisons are strict, so rectangles that only share an edge do not overlap:
            // right = 10 against xMin = 10 gives false.
            return right > xMin && left < xMax && top > yMin && bottom < yMax;
        }

        public static bool IsTechnicalValue(string source)
        {
            if (string.IsNullOrWhiteSpace(source)) return true;
            source = source.Trim();
            // The whole trimmed string must match one of these: a '#' color with 6 or 8 hex
            // digits, 8 bare hex digits, a signed integer or decimal using '.' or ',', an http(s)
            // URL, or a drive-letter path. For example, "-3,5" matches.
            return FrenchLabels.IsShortcut(source) || Regex.IsMatch(source,
                "^(?:#[0-9a-fA-F]{6}(?:[0-9a-fA-F]{2})?|[0-9a-fA-F]{8}|" +
                @"[-+]?\d+(?:[.,]\d+)?|https?://\S+|[A-Za-z]:[\\/].*)$");
        }

        public static bool IsProtectedObject(string name)
        {
            return name == "Widget" || name == "Key" || name == "Title" || name == "Info" ||
                name.StartsWith("Key_", StringComparison.Ordinal) || name.StartsWith("Mod_", StringComparison.Ordinal);
        }

        public static string TranslationSource(string source)
        {
            if (source == null || !Regex.IsMatch(source, "^[A-Za-z][A-Za-z0-9_]*$")) return source;
            // Underscores become spaces, then a space goes between a lowercase letter or digit and
            // a capital, and between an acronym and a following capitalized word. "UIScale_max"
            // becomes "UIScale max" and then "UI Scale max".
            return Regex.Replace(source.Replace('_', ' '),
                "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }
    }
}
