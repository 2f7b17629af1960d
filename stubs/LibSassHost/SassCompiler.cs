// Stand-in for LibSassHost (package LibSassHost, a wrapper of the native libsass, not served here): a small
// SCSS compiler for the constructs plain style sheets use: // and /* */ comments, $variables (with
// !default and #{...} interpolation), nested rules with & parent references, nested @media, other
// at-rules, and @import of .scss files and partials (_name.scss) found beside the file or on the include
// paths through SassCompiler.FileManager. Functions, mixins and arithmetic are not evaluated: their text is
// written to the CSS as it stands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LibSassHost
{
    /// <summary>Reads the files that @import names.</summary>
    public interface IFileManager
    {
        string GetCurrentDirectory();
        bool FileExists(string path);
        string ReadFile(string path);
    }

    public class CompilationOptions
    {
        public IList<string> IncludePaths { get; set; } = new List<string>();
    }

    public class CompilationResult
    {
        public string CompiledContent { get; set; } = string.Empty;
        public IList<string> IncludedFilePaths { get; set; } = new List<string>();
        public string SourceMap { get; set; } = string.Empty;
    }

    public class SassException : Exception
    {
        public SassException(string message) : base(message)
        {
        }
    }

    public class SassCompilationException : SassException
    {
        public SassCompilationException(string message, string file) : base(message)
        {
            Description = message;
            File = file;
        }

        public string Description { get; private set; }
        public string File { get; private set; }
        public int LineNumber { get; set; }
        public int ColumnNumber { get; set; }
    }

    public static class SassCompiler
    {
        private class FileSystemManager : IFileManager
        {
            public string GetCurrentDirectory() => Directory.GetCurrentDirectory();
            public bool FileExists(string path) => File.Exists(path);
            public string ReadFile(string path) => File.ReadAllText(path);
        }

        private class Node
        {
            public string Head;          // selector, at-rule, declaration, $variable or @import
            public List<Node> Children;  // null for a statement ending with ;
        }

        private class Scope
        {
            public Scope Parent;
            public Dictionary<string, string> Vars = new Dictionary<string, string>();

            public string Get(string name) => Vars.TryGetValue(name, out var v) ? v : Parent?.Get(name);
        }

        public static IFileManager FileManager { get; set; } = new FileSystemManager();

        public static CompilationResult Compile(string content, string inputPath = null, string outputPath = null,
            string sourceMapPath = null, CompilationOptions options = null)
        {
            var state = new State { Options = options ?? new CompilationOptions(), Files = FileManager ?? new FileSystemManager() };
            var nodes = state.Parse(content, inputPath);
            var css = new StringBuilder();
            state.Emit(nodes, null, new Scope(), css, inputPath);
            return new CompilationResult { CompiledContent = css.ToString(), IncludedFilePaths = state.Included };
        }

        private class State
        {
            public CompilationOptions Options;
            public IFileManager Files;
            public List<string> Included = new List<string>();

            public List<Node> Parse(string source, string path)
            {
                string text = StripComments(source ?? string.Empty);
                int i = 0;
                var nodes = ParseBlock(text, ref i, path);
                if (i < text.Length)
                    throw Error("unexpected \"}\"", path, text, i);
                return nodes;
            }

            private List<Node> ParseBlock(string text, ref int i, string path)
            {
                var nodes = new List<Node>();
                while (true)
                {
                    while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                    if (i >= text.Length || text[i] == '}') return nodes;
                    int start = i;
                    char end = ReadHead(text, ref i);
                    string head = text.Substring(start, i - start).Trim();
                    if (end == '{')
                    {
                        i++;
                        var children = ParseBlock(text, ref i, path);
                        if (i >= text.Length)
                            throw Error("expected \"}\"", path, text, start);
                        i++;
                        nodes.Add(new Node { Head = head, Children = children });
                    }
                    else
                    {
                        if (end == ';') i++;
                        if (head.Length > 0) nodes.Add(new Node { Head = head });
                    }
                }
            }

            /// <summary>Moves i to the first {, ; or } outside strings, parentheses and #{...}; returns it (or \0 at the end).</summary>
            private static char ReadHead(string text, ref int i)
            {
                int depth = 0;
                for (; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '"' || c == '\'')
                    {
                        int close = text.IndexOf(c, i + 1);
                        i = close < 0 ? text.Length - 1 : close;
                    }
                    else if (c == '#' && i + 1 < text.Length && text[i + 1] == '{')
                    {
                        int close = text.IndexOf('}', i);
                        i = close < 0 ? text.Length - 1 : close;
                    }
                    else if (c == '(') depth++;
                    else if (c == ')') depth--;
                    else if (depth <= 0 && (c == '{' || c == ';' || c == '}')) return c;
                }
                return '\0';
            }

            private static string StripComments(string s)
            {
                var sb = new StringBuilder(s.Length);
                for (int i = 0; i < s.Length; i++)
                {
                    char c = s[i];
                    if (c == '"' || c == '\'')
                    {
                        int close = s.IndexOf(c, i + 1);
                        if (close < 0) close = s.Length - 1;
                        sb.Append(s, i, close - i + 1);
                        i = close;
                    }
                    else if (string.Compare(s, i, "url(", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        int close = s.IndexOf(')', i);
                        if (close < 0) close = s.Length - 1;
                        sb.Append(s, i, close - i + 1);
                        i = close;
                    }
                    else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                    {
                        int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                        i = close < 0 ? s.Length : close + 1;
                    }
                    else if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
                    {
                        while (i + 1 < s.Length && s[i + 1] != '\n') i++;
                    }
                    else sb.Append(c);
                }
                return sb.ToString();
            }

            private static SassCompilationException Error(string message, string path, string text, int at)
            {
                string before = text.Substring(0, Math.Min(at, text.Length));
                return new SassCompilationException(message, path)
                {
                    LineNumber = before.Count(ch => ch == '\n') + 1,
                    ColumnNumber = at - before.LastIndexOf('\n'),
                };
            }

            /// <summary>Writes the rules of nodes; selectors are the enclosing rule's (null at the top or in @font-face and the like).</summary>
            public void Emit(List<Node> nodes, List<string> selectors, Scope scope, StringBuilder css, string path)
            {
                var declarations = new List<string>();
                var nested = new StringBuilder();
                foreach (var node in nodes)
                {
                    string head = node.Head;
                    if (node.Children != null)
                    {
                        if (head.StartsWith("@"))
                        {
                            bool conditional = Regex.IsMatch(head, @"^@(media|supports)\b", RegexOptions.IgnoreCase);
                            var inner = new StringBuilder();
                            Emit(node.Children, conditional ? selectors : null, new Scope { Parent = scope }, inner, path);
                            nested.Append(Substitute(head, scope)).Append(" {\n").Append(inner).Append("}\n");
                        }
                        else
                        {
                            Emit(node.Children, Combine(selectors, Substitute(head, scope)), new Scope { Parent = scope }, nested, path);
                        }
                    }
                    else if (head.StartsWith("$"))
                    {
                        int colon = head.IndexOf(':');
                        string name = Name(head.Substring(1, colon - 1).Trim());
                        string value = head.Substring(colon + 1).Trim();
                        bool isDefault = Regex.IsMatch(value, @"!default\s*$");
                        value = Regex.Replace(value, @"\s*!(default|global)\s*$", string.Empty);
                        if (!(isDefault && scope.Get(name) != null))
                            scope.Vars[name] = Substitute(value, scope);
                    }
                    else if (Regex.IsMatch(head, @"^@import\b", RegexOptions.IgnoreCase))
                    {
                        foreach (Match m in Regex.Matches(head.Substring(7), @"""([^""]*)""|'([^']*)'|(url\([^)]*\))"))
                        {
                            string target = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                            string file = m.Groups[3].Success || target.EndsWith(".css") || target.StartsWith("http") ? null : Resolve(target, path);
                            if (file == null)
                            {
                                css.Append("@import ").Append(m.Value).Append(";\n");
                                continue;
                            }
                            Included.Add(file);
                            Emit(Parse(Files.ReadFile(file), file), selectors, scope, nested, file);
                        }
                    }
                    else if (head.StartsWith("@"))
                    {
                        nested.Append(Substitute(head, scope)).Append(";\n");
                    }
                    else
                    {
                        declarations.Add(Substitute(head, scope));
                    }
                }

                if (declarations.Count > 0)
                {
                    if (selectors != null) css.Append(string.Join(", ", selectors)).Append(" {\n");
                    foreach (var d in declarations) css.Append("  ").Append(d).Append(";\n");
                    if (selectors != null) css.Append("}\n");
                }
                css.Append(nested);
            }

            private static List<string> Combine(List<string> parents, string selector)
            {
                var own = selector.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                if (parents == null) return own;
                return parents.SelectMany(p => own.Select(s => s.Contains("&") ? s.Replace("&", p) : p + " " + s)).ToList();
            }

            /// <summary>Sass treats - and _ in names alike.</summary>
            private static string Name(string name) => name.Replace('_', '-');

            /// <summary>Puts in #{...} interpolations (unquoted) and $variables.</summary>
            private static string Substitute(string text, Scope scope)
            {
                text = Regex.Replace(text, @"#\{([^}]*)\}", m => Unquote(Variables(m.Groups[1].Value.Trim(), scope)));
                return Variables(text, scope);
            }

            private static string Variables(string text, Scope scope)
            {
                return Regex.Replace(text, @"\$([A-Za-z_][\w-]*)", m => scope.Get(Name(m.Groups[1].Value)) ?? m.Value);
            }

            private static string Unquote(string value)
            {
                if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                    return value.Substring(1, value.Length - 2);
                return value;
            }

            /// <summary>The file an @import names: name, name.scss or _name.scss, beside the importing file or on an include path.</summary>
            private string Resolve(string target, string fromPath)
            {
                var dirs = new List<string>();
                if (!string.IsNullOrEmpty(fromPath)) dirs.Add(Path.GetDirectoryName(fromPath));
                dirs.AddRange(Options.IncludePaths ?? new string[0]);
                dirs.Add(Files.GetCurrentDirectory());
                string dir = Path.GetDirectoryName(target), name = Path.GetFileName(target);
                var names = new[] { name, name + ".scss", "_" + name, "_" + name + ".scss" };
                foreach (var d in dirs)
                    foreach (var n in names)
                    {
                        string candidate = Path.Combine(d ?? string.Empty, dir, n);
                        if (Path.HasExtension(candidate) && Files.FileExists(candidate)) return candidate;
                    }
                throw new SassCompilationException("File to import not found or unreadable: " + target + ".", fromPath);
            }
        }
    }
}
