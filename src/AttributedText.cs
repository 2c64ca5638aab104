/*
 * Builds a dictionary of known source phrases and replaces them inside longer text. SourcePhrases
 * splits raw text into candidate lines and number-free fragments, and Register stores each phrase.
 * Rewrite then skips markup and swaps each registered phrase found in the remaining plain text for
 * its translation. A translation is used only when it keeps the phrase's markers and numbers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ValheimModsFrench
{
	public sealed class AttributedText
	{
		/// <summary>
		/// Phrases keyed by first character, each list kept longest first so the longest phrase at
		/// a position wins.
		/// </summary>
		private readonly Dictionary<char, List<string>> phrases = new Dictionary<char, List<string>>();
		private readonly HashSet<string> registered = new HashSet<string>(StringComparer.Ordinal);
		private static readonly Regex Markup = new Regex(@"<[^>]*>|\$\w+|\{[^{}]*\}");
		private static readonly Regex Numbers = new Regex(@"\d+(?:[.,]\d+)*");
		private static readonly Regex DynamicValues = new Regex(@"[-+]?\d+(?:[.,]\d+)*(?:%)?");

		public int Count { get { return registered.Count; } }

		public static IEnumerable<string> SourcePhrases(string source)
		{
			foreach (var chunk in TranslationPolicy.RequestSegments(source))
			foreach (var raw in chunk.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string value = raw.Trim();
				if (value.Length == 0)
					continue;
				yield return value;
				// For a line such as "Damage +15% to foes", the text pieces around the number are
				// also yielded, so "Damage" and "to foes" can be matched on their own.
				if (DynamicValues.IsMatch(value))
				{
					foreach (var token in DynamicValues.Split(value))
					{
						string part = token.Trim();
						if (Regex.IsMatch(part, "[A-Za-z]{2}"))
							yield return part;
					}
				}
			}
		}

		public void Register(string source)
		{
			if (string.IsNullOrWhiteSpace(source) || source.Length > 1000 || !registered.Add(source))
				return;
			if (!phrases.TryGetValue(source[0], out var list))
				phrases.Add(source[0], list = new List<string>());
			list.Add(source);
			list.Sort((a, b) => b.Length.CompareTo(a.Length));
		}

		private static bool Word(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
		public static bool SameNumbers(string source, string target)
		{
			if (source == null || target == null)
				return false;
			// Digit groups must match in count, order and spelling, so "10.5 and 3" against "3 and
			// 10.5" fails.
			var a = Numbers.Matches(source);
			var b = Numbers.Matches(target);
			if (a.Count != b.Count)
				return false;
			for (int i = 0; i < a.Count; i++)
				if (a[i].Value != b[i].Value)
					return false;
			return true;
		}

		public string Rewrite(string text, Func<string, string> translate)
		{
			if (string.IsNullOrEmpty(text) || text.Length > 16000)
				return text;
			var result = new StringBuilder();
			int plainStart = 0;
			foreach (Match markup in Markup.Matches(text))
			{
				// Markup tags, $words and {placeholders} are copied unchanged; only the text
				// between them is translated.
				result.Append(RewritePlain(text.Substring(plainStart, markup.Index - plainStart), translate));
				result.Append(markup.Value);
				plainStart = markup.Index + markup.Length;
			}
			result.Append(RewritePlain(text.Substring(plainStart), translate));
			return result.ToString();
		}

		private string RewritePlain(string text, Func<string, string> translate)
		{
			var output = new StringBuilder();
			int i = 0;
			while (i < text.Length)
			{
				string match = null;
				if (phrases.TryGetValue(text[i], out var candidates))
					foreach (var source in candidates)
					{
						// A phrase may not start or end inside a word, except "secs" directly
						// after a digit, as in "5secs".
						bool inWord = i > 0 && Word(text[i - 1]) && Word(source[0]);
						bool counter = source == "secs" && i > 0 && char.IsDigit(text[i - 1]);
						bool endsWord = i + source.Length < text.Length && Word(source[source.Length - 1]) && Word(text[i + source.Length]);
						if (i + source.Length > text.Length || string.CompareOrdinal(text, i, source, 0, source.Length) != 0 || inWord && !counter || endsWord)
							continue;
						match = source;
						break;
					}
				if (match == null)
				{
					output.Append(text[i++]);
					continue;
				}
				string translated = translate(match);
				// The original phrase is kept if the translation is blank or changes its markers
				// or digit sequence.
				output.Append(!string.IsNullOrWhiteSpace(translated) && TranslationPolicy.SameMarkers(match, translated) && SameNumbers(match, translated) ? translated : match);
				i += match.Length;
			}
			return output.ToString();
		}
	}
}
