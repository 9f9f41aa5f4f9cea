/*
 * Tests the SQL script validator both directly and through MSBuild. Each test instance owns a
 * temporary folder that Dispose deletes. Folder fills a fresh subfolder of it with scripts. Tests
 * then either call the validator on that subfolder or run the example project with it as
 * SolutionRoot, and check the reported file, 1-based line number and trimmed line text.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SQLScriptValidator.Tests
{
    public class SQLScriptValidatorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so tests never share this folder.
        /// </summary>
        readonly string _temp = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(_temp, true);

        // Writes pairs of (relative path, content) into a new folder under this test's temporary folder.
        string Folder(params string[] files)
        {
            var root = Directory.CreateDirectory(Path.Combine(_temp, Guid.NewGuid().ToString())).FullName;
            // Arguments must come as path/content pairs, so the count has to be even.
            for (int i = 0; i < files.Length; i += 2)
            {
                var path = Path.Combine(root, files[i]);
                // Creates nested parents such as a/b before the file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, files[i + 1]);
            }
            return root;
        }

        // Runs example/Validate.proj, which loads the built task, as a user would.
        static (int ExitCode, string Output) Msbuild(string root)
        {
            // Climbs five levels from the test binaries' folder to reach the example project.
            var proj = Path.Combine(AppContext.BaseDirectory, "../../../../../example/Validate.proj");
            // -nr:false turns off node reuse, so no MSBuild worker outlives the run.
            var process = Process.Start(new ProcessStartInfo("dotnet", $"msbuild \"{proj}\" -nr:false -p:SolutionRoot=\"{root}\" -p:ProjectName=Shop") { RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps a full pipe buffer from blocking the
            // child.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void FindsHardcodedReferenceInNestedFiles()
        {
            var root = Folder("a/b/bad.sql", "GO\n    USE [Shop-master].[dbo]\nGO", "c/good.sql", "GO");
            var result = new SQLScriptValidator(root).ValidateSQLScripts("Shop");
            Assert.False(result.IsValid);
            var issue = Assert.Single(result.Issues);
            Assert.Equal(Path.Combine(root, "a/b/bad.sql"), issue.FilePath);
            var line = Assert.Single(issue.LineDetails);
            Assert.Equal(2, line.LineNumber);
            Assert.Equal("USE [Shop-master].[dbo]", line.Content);
        }

        [Fact]
        public void Rules()
        {
            // A .txt file is ignored even with the reference in it.
            Assert.True(new SQLScriptValidator(Folder("a.txt", "[Shop-master].[dbo]")).ValidateSQLScripts("Shop").IsValid);
            var root = Folder("a.sql", "[Shop].[dbo]", "b.sql", "[Shop-master].[dbo]");
            // "[{0}].[dbo]" with "Shop" becomes "[Shop].[dbo]", so only a.sql matches.
            var issue = Assert.Single(new SQLScriptValidator(root, "[{0}].[dbo]").ValidateSQLScripts("Shop").Issues);
            Assert.Equal(Path.Combine(root, "a.sql"), issue.FilePath);
            Assert.Throws<ArgumentException>(() => new SQLScriptValidator(root).ValidateSQLScripts(" "));
            Assert.Throws<ArgumentNullException>(() => new SQLScriptValidator(null));
        }

        [Fact]
        public void MSBuildRunsTaskOnFolder()
        {
            var (exitCode, output) = Msbuild(Folder("bad.sql", "GO\n  USE [Shop-master].[dbo]", "good.sql", "GO"));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("bad.sql : error SQL001", output);
            Assert.Contains("Line 2: USE [Shop-master].[dbo]", output);
            Assert.Equal(0, Msbuild(Folder("good.sql", "GO")).ExitCode);

            // A missing folder must give one logged error, not MSB4018, MSBuild's
            // unhandled-task-exception code.
            output = Msbuild(Path.Combine(_temp, "missing")).Output;
            Assert.Single(output.Split('\n'), line => line.Contains(": error "));
            Assert.DoesNotContain("MSB4018", output);
        }
    }
}
