/*
 * Replaces each $(Name) in a string with the value of the environment variable of that name,
 * matched ignoring case. A macro with no such variable is left as written, so "$(TEMP)\out"
 * becomes the TEMP value plus "\out".
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Belveza.Development;

public class VSMacroExpander
{
    public static string Expand(string str)
    {
        // The name runs up to the first ")" and needs at least one character, so "$()" is never
        // matched.
        Regex rx = new Regex(@"\$\((?<VarName>[^\)]+)\)");
        Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

        foreach (System.Collections.DictionaryEntry i in System.Environment.GetEnvironmentVariables())
        {
            // Names that differ only in case share one key, and the last one read wins.
            dic[Convert.ToString(i.Key)] = Convert.ToString(i.Value);
        }

        str = rx.Replace(str, (m) =>
        {
            var strRes = m.Value;
            var key = m.Groups["VarName"].Value;

            if (dic.ContainsKey(key))
            {
                strRes = dic[key];
            }

            return strRes;
        });

        return str;
    }
}
