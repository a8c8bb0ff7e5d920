/*
 * Turns swizzle text back into a SwizzleFile. Blank and comment lines are ignored. Each remaining
 * line is split into its source file, the visible reference and the reversed reference in its
 * block comment. The visible reference becomes the new reference, and the un-reversed comment
 * becomes the original reference that SwizzleFileApplicator searches for.
 */
using System.Text.RegularExpressions;

namespace SolbeTec.Resources.YYPSerialiser.LinkSwizzle
{
    public static class SwizzleFileParser
    {

        public static SwizzleFile ParseSwizzleFile(string[] lines, bool removeLinesImplyingNoChange)
        {
            List<ChangeRecord> changeRecords = new List<ChangeRecord>();

            foreach (string rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue; // Skip empty lines
                }

                string trimmedLine = rawLine.TrimStart();

                if (trimmedLine.StartsWith("//"))
                {
                    continue; // Skip comment lines (they can only appear at the start of a line)
                }

                ChangeRecord changeRecord = ParseChangeRecord(rawLine);

                // Records compare by value, so with the flag set a line whose visible reference
                // still equals its comment is dropped.
                if (changeRecord.OriginalReference != changeRecord.NewReference || !removeLinesImplyingNoChange)
                {
                    changeRecords.Add(changeRecord);
                }
            }

            return new SwizzleFile(changeRecords);
        }



        public static ChangeRecord ParseChangeRecord(string input)
        {
            string reverse(string s) => new string(s.Reverse().ToArray());

            // A line with no "=>", or with more than one, is rejected.
            string[] parts = input.Split(new[] { "=>" }, StringSplitOptions.None);
            if (parts.Length != 2)
            {
                throw new FormatException("Invalid ArcRecord format: " + input);
            }

            string sourceFilePart = parts[0].Trim();
            if (!sourceFilePart.StartsWith("{") || !sourceFilePart.EndsWith("}"))
            {
                throw new FormatException("Invalid ArcRecord format: " + input);
            }

            string sourceFile = sourceFilePart.Substring(1, sourceFilePart.Length - 2).Trim();

            string recordsPart = parts[1].Trim();
            string[] recordElements = recordsPart.Split(new[] { "/*", "*/" }, StringSplitOptions.RemoveEmptyEntries);
            if (recordElements.Length != 2)
            {
                throw new FormatException("Invalid ArcRecord format: " + input);
            }

            string originalRef = recordElements[0].Trim();
            string newRef = recordElements[1].Trim();

            var originalReference = ParseReference(originalRef);
            // The comment body holds the reversed text without brackets, so they are added back.
            // Because the whole string was reversed, its fields come out in reverse order and each
            // spelled backwards.
            var newReference = ParseReference("(" + newRef + ")");

            // Reverse the text
            Reference newReferenceReversed = new Reference(
                reverse(newReference.ResourceName),
                reverse(newReference.RelativePath),
                reverse(newReference.TargetLib)
            );

            // The visible reference goes into NewReference and the restored comment into
            // OriginalReference, matching the record's positional order.
            return new ChangeRecord(sourceFile, originalReference, newReferenceReversed);
        }

        private static Reference ParseReference(string input)
        {
            // Fields cannot contain "|", and the resource name cannot contain ")". Surrounding
            // spaces are trimmed from each group.
            var regex = new Regex(@"^\s*\(\s*(?<targetLib>[^|]+)\s*\|\s*(?<relativePath>[^|]+)\s*\|\s*(?<resourceName>[^\)]+)\s*\)\s*$");
            var match = regex.Match(input);
            if (!match.Success)
            {
                throw new FormatException("Invalid reference format: " + input);
            }

            return new Reference(
                match.Groups["targetLib"].Value.Trim(),
                match.Groups["relativePath"].Value.Trim(),
                match.Groups["resourceName"].Value.Trim()
            );
        }
    }
}
