/*
 * Extension methods that compare a FileInfo's extension, including its leading dot such as ".jar",
 * against one or several candidates.
 */
using System.IO;

namespace Belveza.Development {
    public static class Extensions {
        /// <summary>
        /// Returns true at the first match and false for an empty array. Despite its name,
        /// lowerCase true makes the comparison ignore case.
        /// </summary>
        public static bool HasExtension(this FileInfo fi, string[] exts, bool lowerCase = true) {
            foreach (var ext in exts) {
                if (string.Compare(fi.Extension, ext, lowerCase) == 0) {
                    return true;
                }
            }
            return false;
        }

        public static bool HasExtension(this FileInfo fi, string ext, bool lowerCase = true) {
            if (string.Compare(fi.Extension, ext, lowerCase) == 0) {
                return true;
            }
            else {
                return false;
            }
        }
    }
}
