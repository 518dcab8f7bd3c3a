/*
 * Constant names for the git ignore file and the git directory.
 */
namespace Belveza.Development {
    public class GitGlobals {
        public const string GIT_IGNORE_FILE = ".gitignore";
        public const string GIT_DIR = ".git";
    }
}
