/*
 * Scans every .sql file under a root folder and its subfolders for lines containing a database
 * reference. That reference is built by formatting a pattern with a project name. The scan reports
 * one issue per matching file, listing each matching line by its 1-based number and trimmed text.
 * A validity flag is set alongside the issue list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace SQLScriptValidator
{
    public class SQLScriptValidator
    {
        private readonly string _databaseReferencePattern;
        private readonly string _solutionRoot;

        /// <summary>
        /// The pattern goes through string.Format, so "{0}" becomes the project name: with the
        /// default pattern and project "Shop", the searched text is "[Shop-master].[dbo]".
        /// </summary>
        public SQLScriptValidator(string solutionRoot, string databaseReferencePattern = "[{0}-master].[dbo]")
        {
            _solutionRoot = solutionRoot ?? throw new ArgumentNullException(nameof(solutionRoot));
            _databaseReferencePattern = databaseReferencePattern;
        }

        public ValidationResult ValidateSQLScripts(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
                throw new ArgumentException("Project name cannot be null or empty", nameof(projectName));

            // GetFiles throws if the root folder does not exist, so the caller sees an exception
            // rather than an empty result.
            var sqlFiles = Directory.GetFiles(_solutionRoot, "*.sql", SearchOption.AllDirectories).ToList();

            if (!sqlFiles.Any())
            {
                return new ValidationResult { IsValid = true, Issues = new List<ValidationIssue>() };
            }

            var invalidPattern = string.Format(_databaseReferencePattern, projectName);
            // Matching is a plain case-sensitive substring test, not SQL parsing, so text inside
            // comments or string literals also matches. The zero-based index is shifted to give
            // line numbers starting at 1. Files with no matching line are dropped.
            var filesWithIssues = sqlFiles.Select(file => new
            {
                FilePath = file,
                Lines = File.ReadAllLines(file)
                    .Select((line, index) => new { LineNumber = index + 1, Line = line })
                    .Where(x => x.Line.Contains(invalidPattern))
                    .ToList()
            })
            .Where(x => x.Lines.Any())
            .ToList();

            var issues = filesWithIssues.Select(f => new ValidationIssue
            {
                FilePath = f.FilePath,
                LineDetails = f.Lines.Select(l => new LineDetail
                {
                    LineNumber = l.LineNumber, 
                    Content = l.Line.Trim()
                }).ToList()
            }).ToList();

            return new ValidationResult
            {
                IsValid = !filesWithIssues.Any(),
                Issues = issues
            };
        }
    }

    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<ValidationIssue> Issues { get; set; } = new List<ValidationIssue>();
    }

    public class ValidationIssue
    {
        public string FilePath { get; set; }
        public List<LineDetail> LineDetails { get; set; } = new List<LineDetail>();
    }

    public class LineDetail
    {
        public int LineNumber { get; set; }
        public string Content { get; set; }
    }
}
