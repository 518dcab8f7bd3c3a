/*
 * Prepends an optional prelude to a prompt, with a request separator line between them.
 */
using System;
using System.Collections.Generic;

namespace Belveza.Development.AI;

public static class AICodingPromptComposer
{
	private const string RequestSeparator = "--- Your request: ---";

	public static string Compose(string prelude, string prompt)
	{
		string text = (prompt ?? "").Trim();
		string text2 = (prelude ?? "").Trim();
		// With an empty prelude the trimmed prompt is returned unescaped. Otherwise both parts
		// have double quotes turned into single quotes, so prelude Be brief and prompt say "hi"
		// give Be brief, a blank line, the separator, a blank line, then say 'hi'.
		if (text2.Length == 0)
		{
			return text;
		}
		return EscapePart(text2) + "\r\n\r\n--- Your request: ---\r\n\r\n" + EscapePart(text);
	}

	internal static string EscapePart(string strin)
	{
		if (!string.IsNullOrEmpty(strin))
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			dictionary.Add("\"", "'");
			foreach (KeyValuePair<string, string> item in dictionary)
			{
				strin = strin.Replace(item.Key, item.Value);
			}
		}
		return strin;
	}
}
