/*
 * Sorts raw error strings from the translation provider into failure kinds, which the queue uses
 * to choose retry and pause behavior. Known exact messages are checked first. Any other message
 * counts as access denied if it contains 403, 429, Forbidden or Too Many Requests as whole words,
 * and as transient otherwise.
 */
using System;
using System.Text.RegularExpressions;

namespace ValheimModsFrench
{
    public static class ProviderFailurePolicy
    {
        public static bool IsAccessDenied(string error)
        {
            // The word boundaries and ignored case mean that "HTTP 429" matches but "4030" does
            // not.
            return !string.IsNullOrEmpty(error) && Regex.IsMatch(error,
                @"\b(?:403|429|Forbidden|Too Many Requests)\b", RegexOptions.IgnoreCase);
        }

        public static TranslationFailureKind Classify(string error)
        {
            if (string.IsNullOrEmpty(error)) return TranslationFailureKind.None;
            if (error == "This text is already considered a translation for something else.")
                return TranslationFailureKind.AlreadyTranslated;
            // The prefix/suffix form covers messages that quote the rejected text in the middle.
            if (error == "The provided text exceeds the maximum length." ||
                (error.StartsWith("The provided text (", StringComparison.Ordinal) &&
                 error.EndsWith(") cannot be translated.", StringComparison.Ordinal)))
                return TranslationFailureKind.NotTranslatable;
            if (error == "The plugin is shutdown." || error == "The translation endpoint is shutdown." ||
                error == "No translator is selected.") return TranslationFailureKind.Unavailable;
            return IsAccessDenied(error) ? TranslationFailureKind.AccessDenied : TranslationFailureKind.Transient;
        }
    }
}
