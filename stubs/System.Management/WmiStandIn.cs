// STAND-IN for WMI (the framework's System.Management), built only where Windows is not the host.
// Mono implements no WMI, so this assembly answers the few queries WinRansomProtect sends from this
// host's /proc: Win32_Process (ProcessId, ParentProcessId, Name, CommandLine) with
// "WHERE ProcessId = n" or "WHERE CommandLine LIKE '...'", and Win32_Share, which lists no shares
// as this host has none. Only the members the project calls are defined.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] => Properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*(=|LIKE)\s*(.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = QueryPattern.Match(_query ?? "");
            if (!match.Success) throw new ArgumentException("Invalid query: " + _query);
            string className = match.Groups[1].Value;
            if (className.Equals("Win32_Share", StringComparison.OrdinalIgnoreCase))
                return new ManagementObjectCollection(new List<ManagementObject>());
            if (!className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid class: " + className);

            IEnumerable<ManagementObject> processes;
            if (!match.Groups[2].Success)
            {
                processes = ReadAllProcesses();
            }
            else if (match.Groups[2].Value.Equals("ProcessId", StringComparison.OrdinalIgnoreCase) && match.Groups[3].Value == "=")
            {
                processes = new[] { ReadProcess(int.Parse(match.Groups[4].Value.Trim())) };
            }
            else if (match.Groups[3].Value.Equals("LIKE", StringComparison.OrdinalIgnoreCase))
            {
                string property = match.Groups[2].Value;
                var like = LikeToRegex(ParseStringLiteral(match.Groups[4].Value));
                processes = ReadAllProcesses().Where(p => p[property] is string value && like.IsMatch(value));
            }
            else
            {
                throw new ArgumentException("Unsupported condition: " + match.Groups[0].Value);
            }
            return new ManagementObjectCollection(processes.Where(p => p != null).ToList());
        }

        public void Dispose()
        {
        }

        private static IEnumerable<ManagementObject> ReadAllProcesses()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (int.TryParse(Path.GetFileName(dir), out int pid))
                {
                    var process = ReadProcess(pid);
                    if (process != null) yield return process;
                }
            }
        }

        /// <summary>
        /// Null when the process is gone. Name is the program the process was started as (argv[0],
        /// or the kernel's name for it when it has no command line).
        /// </summary>
        private static ManagementObject ReadProcess(int pid)
        {
            try
            {
                string dir = "/proc/" + pid;
                string stat = File.ReadAllText(dir + "/stat");
                // pid (comm) state ppid ...: comm may hold spaces and parentheses, so split after the last ')'.
                int close = stat.LastIndexOf(')');
                string comm = stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1);
                int ppid = int.Parse(stat.Substring(close + 2).Split(' ')[1]);
                string[] args = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                string name = args.Length > 0 ? Path.GetFileName(args[0].Split(' ')[0]) : comm;

                var process = new ManagementObject();
                process.Properties["ProcessId"] = (uint)pid;
                process.Properties["ParentProcessId"] = (uint)ppid;
                process.Properties["Name"] = name;
                process.Properties["CommandLine"] = args.Length > 0 ? string.Join(" ", args) : null;
                return process;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// A WQL string literal: quoted with ' or ", a backslash takes the next character as it is.
        /// </summary>
        private static string ParseStringLiteral(string literal)
        {
            literal = literal.Trim();
            char quote = literal[0];
            if (quote != '\'' && quote != '"') throw new ArgumentException("Expected a string: " + literal);
            var sb = new StringBuilder();
            for (int i = 1; i < literal.Length; i++)
            {
                char c = literal[i];
                if (c == '\\' && i + 1 < literal.Length) sb.Append(literal[++i]);
                else if (c == quote) return sb.ToString();
                else sb.Append(c);
            }
            throw new ArgumentException("Unterminated string: " + literal);
        }

        /// <summary>
        /// WQL LIKE, case-insensitive: % any run, _ any one character, [abc], [a-z] and [^abc] sets.
        /// </summary>
        private static Regex LikeToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 2) > 0)
                {
                    int end = pattern.IndexOf(']', i + 2);
                    string set = pattern.Substring(i + 1, end - i - 1);
                    bool negate = set.StartsWith("^") && set.Length > 1;
                    if (negate) set = set.Substring(1);
                    sb.Append(negate ? "[^" : "[");
                    foreach (char s in set) sb.Append(s == '-' ? "-" : Regex.Escape(s.ToString()).Replace("]", "\\]"));
                    sb.Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
