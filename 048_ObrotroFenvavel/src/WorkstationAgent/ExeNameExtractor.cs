using System;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using Obrotro.Fenvavel.DorraZo;
using System.IO;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Given the Open of Edit keys take an educated guess at the name of the executable and its arguments
    /// </summary>
    internal class ExeNameExtractor
    {
        /// <summary>
        /// This matches either a quoted path, where one extra leading quote is tolerated, or an
        /// unquoted token that contains a dot and ends at whitespace or the end of the line. For
        /// example, "C:\App\x.exe" "%1" gives C:\App\x.exe, and notepad.exe %1 gives notepad.exe.
        /// </summary>
        private readonly Regex m_exePatternRegex = new	Regex(@"^\s*(?:\""\""?\s*(?<exeName>[^\""]+)\s*\""|(?<exeName>[^\.]+\.\S+)(?:\s|$))");
        /// <summary>
        /// '%' is added so that a name still holding an unexpanded variable after expansion is
        /// rejected.
        /// </summary>
        private readonly char[] m_invalidPathChars = Path.GetInvalidPathChars().Concat(new[]{'%'}).ToArray();

        /// <summary>
        /// Constructor
        /// </summary>
        public ExeNameExtractor()
        { 
        }

        /// <summary>
        /// Get the arguments that follow the executable in the command
        /// </summary>
        /// <param name="command">The full command line</param>
        /// <param name="executable">The executable found in the command</param>
        /// <returns>The trimmed arguments, or null if nothing follows the executable</returns>
        public string GetArguments(string command, string executable)
        {
            // The search uses the raw command, but the executable came from the expanded one. If
            // it is not found, index is -1, and spot then falls short of the real position.
            int index = command.IndexOf(executable);
            int spot = index + executable.Length;
            if (spot >= command.Length)
            {
                return null;
            }

            // A closing quote right after the name is skipped. For example, "C:\a\x.exe" /p gives
            // "/p".
            index = command[spot] == '"' ? spot + 1 : spot;
            return command.Substring(index).Trim();
        }

        /// <summary>
        /// Get the file name from command
        /// </summary>
        /// <param name="command">The full command line</param>
        /// <returns>The executable's file name, or null if it cannot be parsed</returns>
        public string GetExeName(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return null;
            }

            // Variables are expanded only for matching. The returned name is the bare file name
            // without its path.
            string expandedCommand = Environment.ExpandEnvironmentVariables(command);

            Match match = m_exePatternRegex.Match(expandedCommand);
            if (match.Success)
            {
                string fileName = match.Groups["exeName"].Value;
                string fileNameOnly = Path.GetFileName(fileName);
                if (fileNameOnly.IndexOfAny(m_invalidPathChars) < 0)
                {
                    return fileNameOnly;
                }
            }

            Log.TraceMsg("Unable to parse executable from: " + command);            
            return null;
        }
    }
}
