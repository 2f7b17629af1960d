using System.Linq;
using Mimerex.API.Common.Model.Database;
using Mimerex.Apps;
using Xunit;

namespace Mimerex.Tests.Apps
{
    public class CompilerTests
    {
        private static readonly Script Library = new Script { id = 1, AppId = 7, Name = "Lib", IsLibCode = true, Code = "public static class Lib { public static int Twice(int x) { return 2 * x; } }" };

        private static Compiler NewCompiler(params Script[] scripts)
        {
            return new Compiler(appId => scripts.Where(s => s.AppId == appId));
        }

        [Fact]
        public void ScriptWithErrorGivesItsCompilationError()
        {
            var script = new Script { id = 2, AppId = 7, Name = "Broken", Code = "public class Broken\n{\n    int M() { return Missing; }\n}" };

            var result = NewCompiler(Library, script).Compile(script);

            Assert.False(result.CompilationSucceeded);
            var error = Assert.Single(result.CompilationErrors);
            Assert.Equal(3, error.Row);
            Assert.Contains("Missing", error.Text);
        }

        [Fact]
        public void ScriptCompilesWithTheLibraryOfItsApp()
        {
            var script = new Script { id = 3, AppId = 7, Name = "UsesLib", Code = "public class UsesLib { public int M() { return Lib.Twice(2); } }" };

            var results = NewCompiler(Library, script).CompileApp(7);

            Assert.True(results[3].CompilationSucceeded);
            Assert.Null(results[3].CompilationErrors);
            Assert.True(results[1].CompilationSucceeded);
        }

        [Fact]
        public void ScriptImplementingAGeneralCommandCompiles()
        {
            // The script names Microsoft.Data.SqlClient, so it must be loaded as in the application.
            Assert.NotNull(typeof(Microsoft.Data.SqlClient.SqlConnection));
            var script = new Script { id = 4, AppId = 8, Name = "Hello", Code = @"using System;
using Microsoft.Data.SqlClient;
using Mimerex.Apps.API;

public class Hello : IGeneralCommand
{
    public Hello() { CommandDesc = new CommandDesc(1, ""Hello"", 1, ""Emoji2""); }
    public CommandDesc CommandDesc { get; set; }
    public Tuple<bool, string, string> Run(SqlConnection con, int personId) { return Tuple.Create(true, ""Hello"", (string)null); }
    public bool Show(SqlConnection con, int personId) { return true; }
}" };

            var result = NewCompiler(script).Compile(script);

            Assert.True(result.CompilationSucceeded, string.Join("\n", (result.CompilationErrors ?? Enumerable.Empty<Mimerex.Apps.Model.CompilationModel>()).Select(e => e.FullText)));
        }
    }
}
