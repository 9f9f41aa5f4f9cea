/*
 * Runs the SQL scan as an MSBuild task using the task's properties. It logs one SQL001 build error
 * per file with matches and returns false, which fails the build.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Linq;

namespace SQLScriptValidator
{
    public class ValidateSQLScriptsTask : Task
    {
        [Required]
        public string SolutionRoot { get; set; }

        [Required]
        public string ProjectName { get; set; }

        public string DatabaseReferencePattern { get; set; } = "[{0}-master].[dbo]";

        public override bool Execute()
        {
            try
            {
                var validator = new SQLScriptValidator(SolutionRoot, DatabaseReferencePattern);
                var result = validator.ValidateSQLScripts(ProjectName);

                if (!result.IsValid)
                {
                    foreach (var issue in result.Issues)
                    {
                        // Line and column arguments are zero, so the error points at the file as a
                        // whole. The message body lists every matching line instead.
                        Log.LogError(null, "SQL001", null, issue.FilePath, 0, 0, 0, 0,
                            $"Hardcoded database reference found in {issue.FilePath}:\n" +
                            string.Join("\n", issue.LineDetails.Select(l => $"  Line {l.LineNumber}: {l.Content}")));
                    }
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing root folder or a blank project name, is logged
                // as a build error instead of escaping, and the task reports failure.
                Log.LogErrorFromException(ex);
                return false;
            }
        }
    }
}
