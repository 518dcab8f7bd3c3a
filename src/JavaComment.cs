/*
 * Holds one method's signature parts and comment. IsEmpty is true only when both the comment and
 * the function name are missing. ToString gives the name, followed by the comment in parentheses
 * when there is one.
 */
using System.Collections.Generic;

namespace Belveza.Development
{
    public class JavaComment
    {
        public string Comment { get; set; }
        public string FunctionName { get; set; }
        public string Modifiers { get; set; }
        public string ReturnType { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
        public bool HasComment
        {
            get { return !string.IsNullOrEmpty(Comment); }
        }

        public bool IsEmpty
        {
            get { return !HasComment && string.IsNullOrEmpty(FunctionName); }
        }

        public override string ToString()
        {
            string v = FunctionName;
            if (!string.IsNullOrEmpty(Comment))
                v += " (" + Comment + ")";
            return v;
        }
    }
}
