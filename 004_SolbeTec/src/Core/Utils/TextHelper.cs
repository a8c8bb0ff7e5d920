/*
 * Loads three Unicode data text files into static lookup tables and uses them to reorder a line of
 * mixed-direction text for display, and to swap characters for their contextual presentation
 * forms. LoadBidirectionalData must have filled BidiData and the other tables before
 * ApplyBidirectionalAlgorithm or GetContextualShapedString run, because both read those tables and
 * load nothing themselves. ApplyBidirectionalAlgorithm hands the text to DoBidirectionalAlgorithm.
 * That method wraps each character in a CharacterInformation, finds the paragraph level and
 * applies explicit embeddings. It then drops formatting characters, groups the rest into isolating
 * run sequences, and resolves weak, neutral and implicit types. Last it applies line-level reset,
 * reversal and mirroring. Every table and the paragraph level live in static members, so all
 * callers share them and each run overwrites ParagraphEmbeddingLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolbeTec.FileAPI;

namespace SolbeTec.Core.Utils
{
    /// <summary>
    /// All members are static, so the class is used without an instance, and every caller reads the
    /// same loaded tables.
    /// </summary>
    public class TextHelper
    {
        // Implementation of the Bidirectional algorithm described at... http://www.unicode.org/reports/tr9/

        // Character constants
        public const char LRM = '\u200E';
        /// <summary>
        /// These code points are what CharIsExplicitFormatting and CharIsRorAL fall back on when
        /// BidiData has not been loaded. The four isolate values match the entries ParseBidiData
        /// forces into BidiData after parsing.
        /// </summary>
        public const char RLM = '\u200F';
        public const char LRE = '\u202A';
        public const char RLE = '\u202B';
        public const char LRO = '\u202D';
        public const char RLO = '\u202E';
        public const char PDF = '\u202C';
        public const char LRI = '\u2066';
        public const char RLI = '\u2067';
        public const char FSI = '\u2068';
        public const char PDI = '\u2069';

        // The value of max_stack_depth can be adjusted to accommodate your preference between strictness of following the algorithm to the letter and buffer overflow protection. Lower values reduce the impact of malicious text, but may cause text to be rendered incorrectly.
        private const int max_stack_depth = 125;

        /// <summary>
        /// Signature shared by the formatRLI and formatLRI lambdas in SetExplicitDirections, so the
        /// FSI case can reuse whichever one its look-ahead selects.
        /// </summary>
        private delegate void X5Del(CharacterInformation charInfo);

        /// <summary>
        /// Maps a code point to the bidi class read from field 4 of the Unicode data file. A
        /// character missing from it keeps whatever DirectionalData its CharacterInformation starts
        /// with, and SetExplicitDirections skips it entirely, so it gets no embedding level there.
        /// </summary>
        private static Dictionary<int, eBidirectionalData> BidiData { get; set; }

        /// <summary>
        /// Keyed by bracket code point, holding the partner bracket and an 'o' or 'c' flag.
        /// ResolveNeutralTypes skips bracket pairing while this is still null.
        /// </summary>
        private static Dictionary<int, PairedBracketData> PairedBracketsData { get; set; }

        /// <summary>
        /// Code points whose mirrored field is "Y". ResolveMirroredCharacters checks membership
        /// here before looking up a replacement in BidiMirroringMappings.
        /// </summary>
        private static List<int> BidiMirroredCharacters { get; set; }

        /// <summary>
        /// Maps a code point to the character that replaces it when it is shown right-to-left. It
        /// is internal with a private setter, so other code in the assembly can read it, but only
        /// ParseBidiMirroringData replaces it.
        /// </summary>
        internal static Dictionary<int, int> BidiMirroringMappings { get; private set; }

        /// <summary>
        /// Keyed by the base character named in a tagged decomposition. The inner dictionary maps
        /// each positional form to the code point whose decomposition is that base, so one lookup
        /// yields every form available for a base.
        /// </summary>
        private static Dictionary<int, Dictionary<eContextualForm, int>> ContextualShaping { get; set; }

        /// <summary>
        /// Used by DoBidirectionalAlgorithm to replace the paragraph level found by
        /// InitialiseOrdering: 1 when the current culture writes right-to-left, 0 otherwise.
        /// </summary>
        private static int GetCultureEmbeddingLevel()
        {
            return System.Globalization.CultureInfo.CurrentCulture.TextInfo.IsRightToLeft ? 1 : 0;
        }

        /// <summary>
        /// Reads lines of the form "code; partner; flag", where text after '#' is dropped. For
        /// example, "0028; 0029; o" stores key 0x28 with partner 0x29 and flag 'o'. A line that
        /// fails to parse is silently skipped, so the method returns true whatever the input holds.
        /// </summary>
        private static bool ParseBidiBracketsData(string _text)
        {
            // Built in a local and assigned once at the end, so any earlier table is replaced
            // wholesale rather than merged into.
            Dictionary<int, PairedBracketData> temp = new Dictionary<int, PairedBracketData>();
            foreach (string line in _text.Split(new char[] { '\n' }))
            {
                string trimmed = line;
                // The comment is cut before splitting, so semicolons inside a trailing comment
                // cannot add fields.
                int commentLoc = trimmed.IndexOf('#');
                if (commentLoc >= 0)
                {
                    trimmed = trimmed.Remove(commentLoc);
                }
                try
                {
                    string[] split = trimmed.Split(new char[] { ';' });
                    // Blank lines and comment-only lines split into a single field and are passed
                    // over here without throwing.
                    if (split.Length >= 3)
                    {
                        int chr = Convert.ToInt32(split[0].Trim(), 16);
                        int pair = Convert.ToInt32(split[1].Trim(), 16);
                        // Convert.ToChar on a string needs exactly one character, so a flag field
                        // longer than one letter throws and the line is dropped.
                        // ResolvePairedBrackets compares this value with 'o' and 'c'.
                        char openClosed = Convert.ToChar(split[2].Trim());
                        // Dictionary.Add throws on a repeated code point. The catch then drops the
                        // later line, so the first definition wins.
                        temp.Add(chr, new PairedBracketData(pair, openClosed));
                    }
                }
                catch
                {
                }
            }
            // The return value is always true and LoadBidirectionalData ignores it. Only
            // ParseBidiData can report failure.
            PairedBracketsData = temp;
            return true;
        }

        /// <summary>
        /// Same line format as the brackets file but with two fields. For example, "0028; 0029"
        /// maps 0x28 to 0x29. Malformed and duplicate lines are dropped by the empty catch, so the
        /// method returns true whatever the input holds.
        /// </summary>
        private static bool ParseBidiMirroringData(string _text)
        {
            Dictionary<int, int> temp = new Dictionary<int, int>();
            foreach (string line in _text.Split(new char[] { '\n' }))
            {
                string trimmed = line;
                int commentLoc = trimmed.IndexOf('#');
                if (commentLoc >= 0)
                {
                    trimmed = trimmed.Remove(commentLoc);
                }
                try
                {
                    string[] split = trimmed.Split(new char[] { ';' });
                    // Lines with fewer than two fields after the comment is cut, such as blank or
                    // comment-only lines, are skipped.
                    if (split.Length >= 2)
                    {
                        int chr = Convert.ToInt32(split[0].Trim(), 16);
                        int mapping = Convert.ToInt32(split[1].Trim(), 16);
                        temp.Add(chr, mapping);
                    }
                }
                catch
                {
                }
            }
            BidiMirroringMappings = temp;
            return true;
        }

        /// <summary>
        /// Parses UnicodeData-style lines whose semicolon-separated fields give the code point (0),
        /// bidi class (4), decomposition (5) and mirrored flag (9). Unlike the other two parsers,
        /// the first malformed line makes it return false. By then the mirrored list, the shaping
        /// table and FirstContextualShapingChar have already been reset and partly refilled, while
        /// BidiData still holds its previous table.
        /// </summary>
        private static bool ParseBidiData(string _text)
        {
            BidiMirroredCharacters = new List<int>();
            ContextualShaping = new Dictionary<int, Dictionary<eContextualForm, int>>();
            // Starts at the largest int so the first base character added lowers it.
            // GetContextualShapedString uses it as a quick lower bound before any dictionary
            // lookup.
            FirstContextualShapingChar = int.MaxValue;
            Dictionary<int, eBidirectionalData> newData = new Dictionary<int, eBidirectionalData>();
            foreach (string line in _text.Split(new char[] { '\n' }))
            {
                try
                {
                    // Empty lines, such as the one after a trailing newline, are skipped. A line
                    // with fewer than ten fields throws IndexOutOfRangeException and ends the
                    // parse with false.
                    if (!string.IsNullOrEmpty(line))
                    {
                        string[] split = line.Split(new char[] { ';' });
                        // Field 0 is not trimmed, so any surrounding space makes Convert.ToInt32
                        // throw and aborts the parse.
                        int chr = Convert.ToInt32(split[0], 16);
                        ProcessDecompositionType(chr, split[5].Trim());
                        ProcessMirroredType(chr, split[9].Trim());
                        // The class is recorded last. If a repeated code point makes Add throw
                        // here, the decomposition and mirrored data for that line have already
                        // been stored.
                        ProcessBidiClass(chr, split[4], newData);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("\"UnicodeData.txt\" malformed: " + e.Message);
                    return false;
                }
            }
            // The new table is swapped in only after every line parsed. The four isolate controls
            // are then set by indexer, which overwrites rather than adds, so they carry isolate
            // classes whether or not the file listed them.
            BidiData = newData;
            BidiData[0x2066] = eBidirectionalData.LRI;
            BidiData[0x2067] = eBidirectionalData.RLI;
            BidiData[0x2068] = eBidirectionalData.FSI;
            BidiData[0x2069] = eBidirectionalData.PDI;
            return true;
        }

        /// <summary>
        /// Only tagged single-character mappings feed the shaping table. For example, if code point
        /// X has field 5 "&lt;final&gt; 0628", then ContextualShaping[0x628][Final] becomes X.
        /// </summary>
        private static void ProcessDecompositionType(int _chr, string _decompositionType)
        {
            string[] split = _decompositionType.Split(new char[] { ' ' });
            // An empty field splits into one token and a canonical singleton has no tag, so both
            // fail this test and are ignored.
            if (split.Length == 2)
            {
                string type = split[0];
                // The second token is converted before the tag is checked. A two-token field whose
                // second token is not hex therefore throws and fails the whole parse, even when
                // its tag would have been ignored.
                int mapping = Convert.ToInt32(split[1], 16);
                eContextualForm form = eContextualForm.None;
                switch (type)
                {
                    case "<isolated>":
                        form = eContextualForm.Isolated;
                        break;
                    case "<initial>":
                        form = eContextualForm.Initial;
                        break;
                    case "<medial>":
                        form = eContextualForm.Medial;
                        break;
                    case "<final>":
                        form = eContextualForm.Final;
                        break;
                    default:
                        // Any other tag, or a first token that is a plain code point, leaves the
                        // table unchanged.
                        return;
                }
                // The first form seen for a base creates its inner dictionary and may lower
                // FirstContextualShapingChar. Later forms of that base reuse the same dictionary.
                Dictionary<eContextualForm, int> charForms = null;
                if (!ContextualShaping.TryGetValue(mapping, out charForms))
                {
                    charForms = new Dictionary<eContextualForm, int>();
                    ContextualShaping.Add(mapping, charForms);
                    if (mapping < FirstContextualShapingChar)
                    {
                        FirstContextualShapingChar = mapping;
                    }
                }
                // Add throws if two characters claim the same form of the same base. The exception
                // reaches ParseBidiData's catch, which returns false.
                charForms.Add(form, _chr);
            }
        }

        /// <summary>
        /// Field 9 is trimmed by the caller, so only an exact "Y" marks the character as mirrored.
        /// </summary>
        private static void ProcessMirroredType(int _chr, string _mirroredType)
        {
            if (_mirroredType == "Y")
            {
                BidiMirroredCharacters.Add(_chr);
            }
        }

        /// <summary>
        /// Each recognised class abbreviation becomes the matching enum value. An abbreviation
        /// outside this chain leaves the code point out of the table, and a repeated code point
        /// makes Add throw, which fails ParseBidiData.
        /// </summary>
        private static void ProcessBidiClass(int _chr, string _bidiClass, Dictionary<int, eBidirectionalData> _bidiData)
        {
            if (_bidiClass == "L")
            {
                _bidiData.Add(_chr, eBidirectionalData.L);
            }
            else if (_bidiClass == "R")
            {
                _bidiData.Add(_chr, eBidirectionalData.R);
            }
            else if (_bidiClass == "AL")
            {
                _bidiData.Add(_chr, eBidirectionalData.AL);
            }
            else if (_bidiClass == "EN")
            {
                _bidiData.Add(_chr, eBidirectionalData.EN);
            }
            else if (_bidiClass == "ES")
            {
                _bidiData.Add(_chr, eBidirectionalData.ES);
            }
            else if (_bidiClass == "ET")
            {
                _bidiData.Add(_chr, eBidirectionalData.ET);
            }
            else if (_bidiClass == "AN")
            {
                _bidiData.Add(_chr, eBidirectionalData.AN);
            }
            else if (_bidiClass == "CS")
            {
                _bidiData.Add(_chr, eBidirectionalData.CS);
            }
            else if (_bidiClass == "NSM")
            {
                _bidiData.Add(_chr, eBidirectionalData.NSM);
            }
            else if (_bidiClass == "BN")
            {
                _bidiData.Add(_chr, eBidirectionalData.BN);
            }
            else if (_bidiClass == "B")
            {
                _bidiData.Add(_chr, eBidirectionalData.B);
            }
            else if (_bidiClass == "S")
            {
                _bidiData.Add(_chr, eBidirectionalData.S);
            }
            else if (_bidiClass == "WS")
            {
                _bidiData.Add(_chr, eBidirectionalData.WS);
            }
            else if (_bidiClass == "ON")
            {
                _bidiData.Add(_chr, eBidirectionalData.ON);
            }
            else if (_bidiClass == "LRE")
            {
                _bidiData.Add(_chr, eBidirectionalData.LRE);
            }
            else if (_bidiClass == "LRO")
            {
                _bidiData.Add(_chr, eBidirectionalData.LRO);
            }
            else if (_bidiClass == "RLE")
            {
                _bidiData.Add(_chr, eBidirectionalData.RLE);
            }
            else if (_bidiClass == "RLO")
            {
                _bidiData.Add(_chr, eBidirectionalData.RLO);
            }
            else if (_bidiClass == "PDF")
            {
                _bidiData.Add(_chr, eBidirectionalData.PDF);
            }
            else if (_bidiClass == "LRI")
            {
                _bidiData.Add(_chr, eBidirectionalData.LRI);
            }
            else if (_bidiClass == "RLI")
            {
                _bidiData.Add(_chr, eBidirectionalData.RLI);
            }
            else if (_bidiClass == "FSI")
            {
                _bidiData.Add(_chr, eBidirectionalData.FSI);
            }
            else if (_bidiClass == "PDI")
            {
                _bidiData.Add(_chr, eBidirectionalData.PDI);
            }
        }


        /// <summary>
        /// Starts three reads through FileSystem.ReadText and then blocks on each request's wait,
        /// so the call returns only after all reads finish. If any text is still null, only
        /// _onError runs and no table changes. Otherwise the brackets and mirroring tables are
        /// installed, and the outcome of ParseBidiData alone decides between _onComplete and
        /// _onError.
        /// </summary>
        public static void LoadBidirectionalData(string _unicodeDataPath, string _bidiBracketsPath, string _bidiMirroringPath, BidiDataLoaded _onComplete = null, BidiDataLoaded _onError = null)
        {
            string bracketsText = null;
            string mirrorText = null;
            string dataText = null;
            var requests = new List<IFileRequest>();
            // The callbacks only store the text in captured locals. Those locals are read after
            // every wait has returned.
            requests.Add(FileSystem.ReadText(_bidiBracketsPath, (_text, _userData) =>
            {
                bracketsText = (string)_text;
            }, null, 0));
            requests.Add(FileSystem.ReadText(_bidiMirroringPath, (_text, _userData) =>
            {
                mirrorText = (string)_text;
            }, null, 0));
            requests.Add(FileSystem.ReadText(_unicodeDataPath, (_text, _userData) =>
            {
                dataText = (string)_text;
            }, null, 0));
            foreach (IFileRequest request in requests)
            {
                request.wait();
            }
            // A file that produced no text leaves all existing tables untouched, because nothing
            // has been parsed yet.
            if (bracketsText == null || mirrorText == null || dataText == null)
            {
                if (_onError != null)
                {
                    _onError();
                }
                return;
            }
            // These two tables are installed before the main parse runs, so they stay replaced
            // even when ParseBidiData then fails.
            ParseBidiBracketsData(bracketsText);
            ParseBidiMirroringData(mirrorText);
            if (ParseBidiData(dataText))
            {
                if (_onComplete != null)
                {
                    _onComplete();
                }
            }
            else
            {
                if (_onError != null)
                {
                    _onError();
                }
            }
        }
        #region Bidi Algorithm

        /// <summary>
        /// Static and -1 until the first run. It is written through InitialiseOrdering's out
        /// parameter and then by GetCultureEmbeddingLevel. SetExplicitDirections,
        /// BuildIsolatingRunSequences and ResetEmbeddingLevels read it, and every call shares it.
        /// </summary>
        private static int ParagraphEmbeddingLevel = -1;

        /// <summary>
        /// Wraps each UTF-16 unit in a CharacterInformation with its position and, when BidiData
        /// knows the unit, its class. _singularDirection becomes Unknown if any unit is R, AL, RLE,
        /// RLO or RLI. When it stays L, DoBidirectionalAlgorithm skips the rest: "abc" comes back
        /// unchanged. The second loop finds the paragraph level from the first strong character,
        /// skipping isolate contents.
        /// </summary>
        private static List<CharacterInformation> InitialiseOrdering(StringBuilder _text, out int _paragraphEmbeddingLevel, out eBidirectionalData _singularDirection)
        {
            // Stays L unless a right-to-left class is seen below. An empty builder therefore also
            // reports L.
            _singularDirection = eBidirectionalData.L;

            // Create a list representing the characters of the string, and create a shadow data structure that contains not only the character and directional data, but also positional data.
            List<CharacterInformation> charInfoList = new List<CharacterInformation>(_text.Length);
            for (int i = 0; i < _text.Length; i++)
            {
                CharacterInformation charInfo = new CharacterInformation(_text[i], i);
                eBidirectionalData currentDirection;
                // The char is widened to int for the lookup. Characters outside the basic plane
                // arrive as surrogate halves and are looked up separately.
                if (BidiData.TryGetValue(_text[i], out currentDirection))
                {
                    if (currentDirection == eBidirectionalData.R || currentDirection == eBidirectionalData.AL || currentDirection == eBidirectionalData.RLE || currentDirection == eBidirectionalData.RLO || currentDirection == eBidirectionalData.RLI)
                    {
                        // If the string is opened with RLE or RLO control characters, it is to be considered right-to-left (same as if it contained R or AL).
                        _singularDirection = eBidirectionalData.Unknown;
                    }
                    charInfo.DirectionalData = currentDirection;
                }
                charInfoList.Add(charInfo);
            }


            // This stays 0 when no strong character is found outside isolates.
            _paragraphEmbeddingLevel = 0;

            // Determine the first strong character by going through the P2-P3 steps, and use that to set the paragraph embedding level.
            for (int i = 0; i < _text.Length; ++i)
            {
                // For example, with [RLI, R, PDI, L] the RLI at index 0 skips ahead and stops on
                // index 1. The for's increment lands on the PDI, which is neither strong nor an
                // initiator, and the L at index 3 then gives level 0.
                if (CharIsStrong(_text[i]))
                {
                    _paragraphEmbeddingLevel = CharIsRorAL(_text[i]) ? 1 : 0;
                    break;
                }
                else if (CharIsIsolateInitiator(_text[i]))
                {
                    // The skip ends at the first PDI found without counting nested initiators.
                    // Stepping back one lets the for's increment land on that PDI. Without any
                    // PDI, i reaches the end and the scan ends with level 0.
                    ++i;
                    while (i < _text.Length)
                    {
                        eBidirectionalData dat;
                        if (BidiData.TryGetValue(_text[i], out dat) && dat == eBidirectionalData.PDI)
                        {
                            --i;
                            break;
                        }
                        ++i;
                    }
                }
            }

            return charInfoList;
        }

        /// <summary>
        /// Walks the list once with a stack of DirectionalStatus entries rooted at
        /// ParagraphEmbeddingLevel. It gives each character known to BidiData the level of the
        /// current top entry and applies any override. Embedding and isolate initiators push a new
        /// entry only while the new level stays below max_stack_depth and nothing has overflowed.
        /// The three counters keep later PDF and PDI characters matched to the right entries.
        /// </summary>
        private static void SetExplicitDirections(List<CharacterInformation> _charInfoList)
        {
            // Use a stack to keep track of explicit formatting characters and their directions.
            Stack<DirectionalStatus> directionalStatusStack = new Stack<DirectionalStatus>(max_stack_depth + 2);

            // The first thing to do is push the paragraph embedding onto the stack.
            DirectionalStatus stackTop = new DirectionalStatus(ParagraphEmbeddingLevel);
            // The root entry is never popped. PDF pops only while at least two entries remain, and
            // PDI stops at the nearest isolate entry, which the root is not.
            directionalStatusStack.Push(stackTop);

            // Counts isolate initiators that could not push because of depth or earlier overflow.
            // Each is consumed by a later PDI before that PDI may pop anything.
            int overflowIsolateCount = 0;
            // Counts embeddings and overrides that could not push while no isolate had overflowed.
            // A PDF consumes one of these before it may pop, and a valid PDI resets it to zero.
            int overflowEmbeddingCount = 0;
            // Counts isolate entries actually on the stack. A PDI pops only while this is
            // positive, so an unmatched PDI changes nothing.
            int validIsolateCount = 0;

            // The lambdas capture stackTop and the counters as closure variables, so their pushes
            // and counts are seen by the main loop and the other cases.
            X5Del formatRLI = charInfo =>
            {
                // The initiator itself takes the level of the enclosing entry, before its own
                // push. It does not take an override.
                int newLevel = stackTop.EmbeddingLevel;
                charInfo.EmbeddingLevel = newLevel;
                // Find the least odd embedding level greater than embedding level of the last entry on the directional status stack.
                while ((++newLevel & 1) == 0) ;
                // From level 0 the loop above stops at 1, and from 1 it stops at 3. Overflow of
                // either kind counts the initiator as an overflow isolate, so its PDI is absorbed
                // later.
                if (newLevel < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                {
                    validIsolateCount++;
                    stackTop = new DirectionalStatus(newLevel);
                    stackTop.DirectionalIsolate = true;
                    directionalStatusStack.Push(stackTop);
                }
                else
                {
                    overflowIsolateCount++;
                }
            };
            // Mirror of formatRLI that seeks the next even level. From 0 the loop stops at 2, and
            // from 1 it also stops at 2.
            X5Del formatLRI = charInfo =>
            {
                int newLevel = stackTop.EmbeddingLevel;
                charInfo.EmbeddingLevel = newLevel;
                // Find the least even embedding level greater than the embedding level of the last entry on the directional status stack.
                while ((++newLevel & 1) != 0) ;
                // The same three conditions as formatRLI guard the push, so both kinds of isolate
                // share the overflow counters.
                if (newLevel < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                {
                    validIsolateCount++;
                    stackTop = new DirectionalStatus(newLevel);
                    stackTop.DirectionalIsolate = true;
                    directionalStatusStack.Push(stackTop);
                }
                else
                {
                    overflowIsolateCount++;
                }
            };

            // By going through each character, this X5 algorithm will handle the following logic autonomously: X2-X4, and X6.
            for (int charInfoIndex = 0; charInfoIndex < _charInfoList.Count; charInfoIndex++)
            {
                CharacterInformation charInfo = _charInfoList[charInfoIndex];
                eBidirectionalData bidiClass;
                // Characters with no BidiData entry fall outside the switch. They get no embedding
                // level from this method and no override.
                if (BidiData.TryGetValue(charInfo.Character, out bidiClass))
                {
                    switch (bidiClass)
                    {
                        // X6
                        default:
                            // Ordinary characters, including neutrals and digits, take the top
                            // entry's level. Inside an override, their class is replaced by the
                            // override's L or R.
                            charInfo.EmbeddingLevel = stackTop.EmbeddingLevel;
                            if (stackTop.DirectionalOverride != eBidirectionalData.Unknown)
                            {
                                charInfo.DirectionalData = stackTop.DirectionalOverride;
                            }
                            break;
                        // Embedding and override characters themselves receive no level here.
                        // RemoveObsoleteCharacters deletes them before levels matter.
                        case eBidirectionalData.RLE:
                            // X2
                            int newLevel = stackTop.EmbeddingLevel;
                            // Find the least odd embedding level greater than the embedding level of the last entry on the stack.
                            while ((++newLevel & 1) == 0) ;
                            // An overflowing embedding is counted only while no isolate has
                            // overflowed, so a PDF inside an overflowed isolate does not consume
                            // it.
                            if (newLevel < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                            {
                                stackTop = new DirectionalStatus(newLevel);
                                directionalStatusStack.Push(stackTop);
                            }
                            else if (overflowIsolateCount == 0)
                            {
                                overflowEmbeddingCount++;
                            }
                            break;
                        // BN characters are skipped without a level, and X9 removes them next.
                        case eBidirectionalData.BN:
                            continue;
                        // Paragraph separators keep whatever level they had. ResetEmbeddingLevels
                        // later sets them to the paragraph level.
                        case eBidirectionalData.B:
                            continue;
                        case eBidirectionalData.LRE:
                            // X3
                            int newLevel1 = stackTop.EmbeddingLevel;
                            // Find the least even embedding level greater than the embedding level of the last entry on the stack.
                            while ((++newLevel1 & 1) != 0) ;
                            // The LRE branch pushes an even level with no override. It follows the
                            // same overflow rules as RLE.
                            if (newLevel1 < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                            {
                                stackTop = new DirectionalStatus(newLevel1);
                                directionalStatusStack.Push(stackTop);
                            }
                            else
                            {
                                if (overflowIsolateCount == 0)
                                {
                                    overflowEmbeddingCount++;
                                }
                            }
                            break;
                        case eBidirectionalData.RLO:
                            // X4
                            int newLevel2 = stackTop.EmbeddingLevel;
                            // Find the least odd embedding level greater than the embedding level of the last entry on the stack.
                            while ((++newLevel2 & 1) == 0) ;
                            // RLO pushes the same odd level as RLE but with an R override. Every
                            // later default-case character picks up that override until a PDF or
                            // PDI pops the entry.
                            if (newLevel2 < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                            {
                                stackTop = new DirectionalStatus(newLevel2);
                                stackTop.DirectionalOverride = eBidirectionalData.R;
                                directionalStatusStack.Push(stackTop);
                            }
                            else
                            {
                                if (overflowIsolateCount == 0)
                                {
                                    overflowEmbeddingCount++;
                                }
                            }
                            break;
                        case eBidirectionalData.LRO:
                            // X5
                            int newLevel3 = stackTop.EmbeddingLevel;
                            // Find the least even embedding level greater than the embedding level of the last entry on the stack.
                            while ((++newLevel3 & 1) != 0) ;
                            // LRO pushes the even level with an L override. That forces later
                            // characters to L until the entry is popped.
                            if (newLevel3 < max_stack_depth && overflowIsolateCount == 0 && overflowEmbeddingCount == 0)
                            {
                                stackTop = new DirectionalStatus(newLevel3);
                                stackTop.DirectionalOverride = eBidirectionalData.L;
                                directionalStatusStack.Push(stackTop);
                            }
                            else
                            {
                                if (overflowIsolateCount == 0)
                                {
                                    overflowEmbeddingCount++;
                                }
                            }
                            break;
                        case eBidirectionalData.RLI:
                            formatRLI(charInfo);
                            break;
                        case eBidirectionalData.LRI:
                            formatLRI(charInfo);
                            break;
                        // The look-ahead reads classes of characters not yet visited, so no
                        // override has touched them. It uses the same isolate skipping as
                        // InitialiseOrdering.
                        case eBidirectionalData.FSI:
                            // Defaults to 0, so an FSI with no strong character ahead behaves as
                            // LRI.
                            int setDir = 0;
                            for (int checkIndex = charInfoIndex + 1; checkIndex < _charInfoList.Count; ++checkIndex)
                            {
                                CharacterInformation checkCharInfo = _charInfoList[checkIndex];
                                if (DirectionIsStrong(checkCharInfo.DirectionalData))
                                {
                                    // R or AL selects the right-to-left isolate, and L selects the
                                    // left-to-right one.
                                    setDir = DirectionIsRorAL(checkCharInfo.DirectionalData) ? 1 : 0;
                                    break;
                                }
                                else if (DirectionIsIsolateInitiator(checkCharInfo.DirectionalData))
                                {
                                    ++checkIndex;
                                    while (checkIndex < _charInfoList.Count)
                                    {
                                        checkCharInfo = _charInfoList[checkIndex];
                                        eBidirectionalData dat;
                                        if (BidiData.TryGetValue(_charInfoList[checkIndex].Character, out dat) && dat == eBidirectionalData.PDI)
                                        {
                                            --checkIndex;
                                            break;
                                        }
                                        ++checkIndex;
                                    }
                                }
                            }

                            if (setDir == 1)
                            {
                                formatRLI(charInfo);
                            }
                            else
                            {
                                formatLRI(charInfo);
                            }
                            break;
                        // X6a: an overflowed isolate's PDI only decrements the counter. A PDI
                        // matching a valid isolate clears pending embedding overflow and pops
                        // every entry down to and including the nearest isolate entry.
                        case eBidirectionalData.PDI:
                            // X6a
                            if (overflowIsolateCount > 0)
                            {
                                overflowIsolateCount--;
                            }
                            else if (validIsolateCount > 0)
                            {
                                // Embeddings opened inside the isolate end with it, so their
                                // overflow count no longer applies.
                                overflowEmbeddingCount = 0;
                                while (!stackTop.DirectionalIsolate)
                                {
                                    directionalStatusStack.Pop();
                                    stackTop = directionalStatusStack.Peek();
                                }
                                // This second pop removes the isolate entry itself, so the PDI and
                                // what follows return to the level outside the isolate.
                                directionalStatusStack.Pop();
                                stackTop = directionalStatusStack.Peek();
                                validIsolateCount--;
                            }
                            // The PDI takes the level outside its isolate. continue skips the
                            // override step, so its own class is kept.
                            charInfo.EmbeddingLevel = stackTop.EmbeddingLevel;
                            continue;
                        // X7: a PDF does nothing while an isolate has overflowed. Otherwise it
                        // first consumes an overflowed embedding, and only then pops a non-isolate
                        // entry above the root.
                        case eBidirectionalData.PDF:
                            // X7
                            if (overflowIsolateCount > 0)
                            {
                            }
                            else if (overflowEmbeddingCount > 0)
                            {
                                overflowEmbeddingCount--;
                            }
                            else if (!stackTop.DirectionalIsolate && directionalStatusStack.Count >= 2)
                            {
                                // A PDF never pops an isolate entry, so it cannot close an isolate
                                // opened after its embedding.
                                directionalStatusStack.Pop();
                                stackTop = directionalStatusStack.Peek();
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// X9 removes embedding, override, PDF and BN characters by their current class. Isolate
        /// controls stay because they still take part in run building and neutral resolution.
        /// StringIndex is then renumbered to positions in the shorter list, which
        /// BuildIsolatingRunSequences relies on to find neighbours. OriginalIndex is not touched.
        /// </summary>
        private static void RemoveObsoleteCharacters(List<CharacterInformation> _charInfoList)
        {
            // X9: Remove all RLE, LRE, RLO, LRO, PDF, and BN characters.
            _charInfoList.RemoveAll(charInfo =>
            {
                switch (charInfo.DirectionalData)
                {
                    case eBidirectionalData.RLE:
                    case eBidirectionalData.LRE:
                    case eBidirectionalData.RLO:
                    case eBidirectionalData.LRO:
                    case eBidirectionalData.PDF:
                    case eBidirectionalData.BN:
                        return true;
                    default:
                        return false;
                }
            });
            for (int charInfoIndex = 0; charInfoIndex < _charInfoList.Count; ++charInfoIndex)
            {
                _charInfoList[charInfoIndex].StringIndex = charInfoIndex;
            }
        }

        /// <summary>
        /// The start-of-sequence type comes from the higher of the two levels, odd giving R. For
        /// example, level 2 next to paragraph level 1 gives max 2 and so L.
        /// </summary>
        private static void SetSOSDirection(IsolatingRunSequence _sequence, int _embeddingLevel, int _previousEmbeddingLevel)
        {
            int relativeStreamLevel = _embeddingLevel > _previousEmbeddingLevel ? _embeddingLevel : _previousEmbeddingLevel;
            _sequence.StartOfSequence = (relativeStreamLevel & 1) == 0 ? eBidirectionalData.L : eBidirectionalData.R;
        }

        /// <summary>
        /// The end-of-sequence type uses the same max-and-parity rule with the level that follows
        /// the sequence.
        /// </summary>
        private static void SetEOSDirection(IsolatingRunSequence _sequence, int _embeddingLevel, int _nextEmbeddingLevel)
        {
            int relativeStreamLevel = _embeddingLevel > _nextEmbeddingLevel ? _embeddingLevel : _nextEmbeddingLevel;
            _sequence.EndOfSequence = (relativeStreamLevel & 1) == 0 ? eBidirectionalData.L : eBidirectionalData.R;
        }

        /// <summary>
        /// Splits the list into runs of equal level, joins a run ending in an isolate initiator
        /// with a later run starting with PDI, and sets sos and eos for each result.
        /// </summary>
        private static List<IsolatingRunSequence> BuildIsolatingRunSequences(List<CharacterInformation> _charInfoList)
        {
            // An empty list, such as text made only of removed controls, returns null.
            // DoBidirectionalAlgorithm then returns null and the caller keeps the text unchanged.
            if (_charInfoList.Count == 0)
            {
                return null;
            }
            List<LevelRun> levelRuns = new List<LevelRun>();
            LevelRun currentLevelRun = new LevelRun(_charInfoList[0].EmbeddingLevel);
            currentLevelRun.CharacterInfos.Add(_charInfoList[0]);
            levelRuns.Add(currentLevelRun);
            // For example, levels [0,0,1,1,0] produce three runs: {0,0}, {1,1} and {0}.
            for (int i = 1; i < _charInfoList.Count; ++i)
            {
                if (currentLevelRun.EmbeddingLevel != _charInfoList[i].EmbeddingLevel)
                {
                    currentLevelRun = new LevelRun(_charInfoList[i].EmbeddingLevel);
                    levelRuns.Add(currentLevelRun);
                }
                currentLevelRun.CharacterInfos.Add(_charInfoList[i]);
            }

            List<LevelRun> mergedLevelRuns = new List<LevelRun>();
            List<LevelRun> runsConsidered = new List<LevelRun>();
            for (int i = 0; i < levelRuns.Count; ++i)
            {
                currentLevelRun = levelRuns[i];
                // A run already merged into an earlier one is marked as considered, so it is not
                // emitted again on its own.
                if (!runsConsidered.Contains(currentLevelRun))
                {
                    runsConsidered.Add(currentLevelRun);
                    CharacterInformation endChar = currentLevelRun.CharacterInfos.Last();
                    // Merging repeats while the merged run again ends in an initiator. A chain
                    // initiator, PDI … initiator, PDI therefore becomes one run.
                    while (DirectionIsIsolateInitiator(endChar.DirectionalData))
                    {
                        bool merged = false;
                        for (int j = i + 1; j < levelRuns.Count; ++j)
                        {
                            LevelRun testRun = levelRuns[j];
                            // The first later unconsidered run that starts with a PDI is taken,
                            // whatever its level.
                            if (!runsConsidered.Contains(testRun) && testRun.CharacterInfos[0].DirectionalData == eBidirectionalData.PDI)
                            {
                                // Matching PDI found; merge the runs.
                                currentLevelRun.Merge(testRun);
                                runsConsidered.Add(testRun);
                                merged = true;
                                break;
                            }
                        }
                        // An initiator with no PDI run after it stays at the end of its run.
                        if (!merged)
                        {
                            break;
                        }
                        endChar = currentLevelRun.CharacterInfos.Last();
                    }
                    mergedLevelRuns.Add(currentLevelRun);
                }
            }

            // The output follows the order of the merged runs, which is by each run's first
            // character. DoBidirectionalAlgorithm later sorts characters back to text order.
            List<IsolatingRunSequence> sequences = new List<IsolatingRunSequence>();

            for (int i = 0; i < mergedLevelRuns.Count; ++i)
            {
                IsolatingRunSequence seq = new IsolatingRunSequence();
                sequences.Add(seq);
                seq.CharacterInfos.AddRange(mergedLevelRuns[i].CharacterInfos);
                CharacterInformation startChar = seq.CharacterInfos[0];
                // StringIndex gives the position in the list after X9, so the index before it is
                // the true preceding character. The first character compares against the paragraph
                // level.
                int previousEmbeddingLevel = startChar.StringIndex == 0 ? ParagraphEmbeddingLevel : _charInfoList[startChar.StringIndex - 1].EmbeddingLevel;
                SetSOSDirection(seq, startChar.EmbeddingLevel, previousEmbeddingLevel);
                CharacterInformation endChar = seq.CharacterInfos.Last();
                // A sequence ending at the last character, or ending with an unmatched isolate
                // initiator, compares against the paragraph level instead of the next character.
                int nextEmbeddingLevel = endChar.StringIndex == _charInfoList.Count - 1 || DirectionIsIsolateInitiator(endChar.DirectionalData) ? ParagraphEmbeddingLevel : _charInfoList[endChar.StringIndex + 1].EmbeddingLevel;
                SetEOSDirection(seq, endChar.EmbeddingLevel, nextEmbeddingLevel);
            }
            return sequences;
        }

        /// <summary>
        /// Runs rules W1 to W7 as separate passes over the sequence in order. Each pass sees the
        /// classes rewritten by the passes before it.
        /// </summary>
        private static void ResolveWeakTypes(IsolatingRunSequence _sequence)
        {
            int charInfoCount = _sequence.CharacterInfos.Count;

            // W1: Handle NSMs:
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W1: an NSM takes the previous character's class, becomes ON after an isolate
                // initiator or PDI, and takes sos at the start. For example, [AL, NSM] becomes
                // [AL, AL], and W3 later makes both R.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                CharacterInformation previousCharInfo = i > 0 ? _sequence.CharacterInfos[i - 1] : null;
                if (charInfo.DirectionalData == eBidirectionalData.NSM)
                {
                    if (previousCharInfo != null)
                    {
                        if (DirectionIsIsolateInitiator(previousCharInfo.DirectionalData) || previousCharInfo.DirectionalData == eBidirectionalData.PDI)
                        {
                            charInfo.DirectionalData = eBidirectionalData.ON;
                        }
                        else
                        {
                            charInfo.DirectionalData = previousCharInfo.DirectionalData;
                        }
                    }
                    else
                    {
                        charInfo.DirectionalData = _sequence.StartOfSequence;
                    }
                }
            }


            // W2: Handle ENs:
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W2: the scan goes back to the nearest strong class. It starts at i, but EN is
                // not strong. If that class is AL, the EN becomes AN. With no strong class before
                // it in the sequence, the EN stays EN.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if (charInfo.DirectionalData == eBidirectionalData.EN)
                {
                    for (int j = (int)i; j >= 0; --j)
                    {
                        CharacterInformation testCharInfo = _sequence.CharacterInfos[j];
                        if (DirectionIsStrong(testCharInfo.DirectionalData))
                        {
                            if (testCharInfo.DirectionalData == eBidirectionalData.AL)
                            {
                                charInfo.DirectionalData = eBidirectionalData.AN;
                            }
                            break;
                        }
                    }
                }
            }


            // W3: Handle ANs
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W3 runs after W2, so AL has already changed nearby ENs to AN before it becomes
                // R.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if (charInfo.DirectionalData == eBidirectionalData.AL)
                {
                    charInfo.DirectionalData = eBidirectionalData.R;
                }
            }


            // W4: Handle some special rules:
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W4 changes a single ES between two ENs to EN, and a single CS between two ENs or
                // two ANs to EN or AN. The pass rewrites in place, so in EN CS EN CS EN both CS
                // become EN.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                CharacterInformation previousCharInfo = i > 0 ? _sequence.CharacterInfos[i - 1] : null;
                CharacterInformation nextCharInfo = i + 1 < charInfoCount ? _sequence.CharacterInfos[i + 1] : null;
                if (charInfo.DirectionalData == eBidirectionalData.ES)
                {
                    if (previousCharInfo != null && nextCharInfo != null && previousCharInfo.DirectionalData == eBidirectionalData.EN && nextCharInfo.DirectionalData == eBidirectionalData.EN)
                    {
                        charInfo.DirectionalData = eBidirectionalData.EN;
                    }
                }
                if (charInfo.DirectionalData == eBidirectionalData.CS)
                {
                    if (previousCharInfo != null && nextCharInfo != null)
                    {
                        if (previousCharInfo.DirectionalData == eBidirectionalData.EN && nextCharInfo.DirectionalData == eBidirectionalData.EN)
                        {
                            charInfo.DirectionalData = eBidirectionalData.EN;
                        }
                        else if (previousCharInfo.DirectionalData == eBidirectionalData.AN && nextCharInfo.DirectionalData == eBidirectionalData.AN)
                        {
                            charInfo.DirectionalData = eBidirectionalData.AN;
                        }
                    }
                }
            }


            // W5: Handle ETs
            for (int i = 0; i < charInfoCount; ++i)
            {
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if (charInfo.DirectionalData == eBidirectionalData.ET)
                {
                    // W5: i ends on the last ET of a maximal run. The whole run becomes EN when an
                    // EN sits just before or just after it. For example, EN ET ET and ET ET EN
                    // both turn fully into EN.
                    int etStart = (int)i;
                    List<CharacterInformation> sequence = new List<CharacterInformation>();
                    sequence.Add(charInfo);
                    ++i;
                    while (i < charInfoCount)
                    {
                        charInfo = _sequence.CharacterInfos[i];
                        if (charInfo.DirectionalData != eBidirectionalData.ET)
                        {
                            --i;
                            break;
                        }
                        sequence.Add(charInfo);
                        ++i;
                    }
                    bool changeTypes = false;
                    if (etStart > 0 && _sequence.CharacterInfos[etStart - 1].DirectionalData == eBidirectionalData.EN)
                    {
                        changeTypes = true;
                    }
                    // i + 1 is the first character after the ET run. It is checked against the
                    // count so that a run ending the sequence reads nothing beyond it.
                    if (i + 1 < charInfoCount && _sequence.CharacterInfos[i + 1].DirectionalData == eBidirectionalData.EN)
                    {
                        changeTypes = true;
                    }
                    if (changeTypes)
                    {
                        foreach (CharacterInformation charInfoInSequence in sequence)
                        {
                            charInfoInSequence.DirectionalData = eBidirectionalData.EN;
                        }
                    }
                }
            }


            // W6: Handle seps and cses.
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W6 turns any ES, ET or CS left over after W4 and W5 into ON, so the neutral
                // rules resolve it.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                switch (charInfo.DirectionalData)
                {
                    case eBidirectionalData.ES:
                    case eBidirectionalData.ET:
                    case eBidirectionalData.CS:
                        charInfo.DirectionalData = eBidirectionalData.ON;
                        break;
                }
            }


            // W7: Handle the last ENs...
            for (int i = 0; i < charInfoCount; ++i)
            {
                // W7: an EN whose nearest earlier strong class is L becomes L. With an R, or with
                // no strong class in the sequence, it stays EN for the implicit rules.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if (charInfo.DirectionalData == eBidirectionalData.EN)
                {
                    for (int j = (int)i - 1; j >= 0; --j)
                    {
                        CharacterInformation testCharInfo = _sequence.CharacterInfos[j];
                        if (testCharInfo.DirectionalData == eBidirectionalData.R)
                        {
                            break;
                        }
                        else if (testCharInfo.DirectionalData == eBidirectionalData.L)
                        {
                            charInfo.DirectionalData = eBidirectionalData.L;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// N0 finds bracket pairs with a stack and then sets levels on each pair from the strong
        /// types inside or before it. Unlike the other rules, it writes EmbeddingLevel rather than
        /// DirectionalData on the brackets.
        /// </summary>
        private static void ResolvePairedBrackets(IsolatingRunSequence _seq)
        {
            // The first step of the algorithm is getting the pairs.
            // N0.1: Get identified paired parentheses
            List<KeyValuePair<int, int>> pairs = new List<KeyValuePair<int, int>>();  // The list of demarcated 'pairs', with the paired characters being denoted by the values of this dictionary's key-value pairs.
            // Holds opening brackets with their positions. The last element is the innermost open
            // bracket.
            List<KeyValuePair<PairedBracketData, int>> pairStack = new List<KeyValuePair<PairedBracketData, int>>();
            int charInfoCount = _seq.CharacterInfos.Count;
            // Only characters listed in PairedBracketsData are considered. Any other character
            // passes through without affecting the stack.
            for (int i = 0; i < charInfoCount; ++i)
            {
                CharacterInformation charInfo = _seq.CharacterInfos[i];
                PairedBracketData pairedBracketData;
                if (PairedBracketsData.TryGetValue(charInfo.Character, out pairedBracketData))
                {
                    if (pairedBracketData.OpenClosed == 'o')
                    {
                        pairStack.Add(new KeyValuePair<PairedBracketData, int>(pairedBracketData, i));
                    }
                    else if (pairedBracketData.OpenClosed == 'c')
                    {
                        // A closing bracket matches the nearest opener whose partner equals it.
                        // Closers with no match leave the stack unchanged.
                        int originalPairStackCount = pairStack.Count;
                        for (int p = originalPairStackCount - 1; p >= 0; --p)
                        {
                            KeyValuePair<PairedBracketData, int> pairOpener = pairStack[p];
                            // Openers are compared by partner code point, so "( ]" does not pair.
                            if (charInfo.Character == pairOpener.Key.PairedChar)
                            {
                                // Openers above the match are discarded. In "( [ )", the ')' pairs
                                // with '(' and '[' is dropped, so it can no longer pair.
                                pairStack.RemoveRange(p, originalPairStackCount - p);
                                KeyValuePair<int, int> pair = new KeyValuePair<int, int>(pairOpener.Value, i);   // Add the demarcating pair to the pair list.
                                pairs.Add(pair);
                                break;
                            }
                        }
                    }
                }
            }

            // Sort the pair list by the opening index.
            pairs = pairs.OrderBy(kvp => kvp.Key).ToList();

            // N0.2: Resolve the identified paired parentheses until the algorithm hits a strong type agreeing with the embedding direction.
            foreach (KeyValuePair<int, int> pair in pairs)
            {
                // Pairs are visited in the order of their opening brackets. The keys and values
                // index into this sequence, not into the whole text.
                int start = pair.Key;   // The opening index
                int end = pair.Value;     // The closing index
                for (int checkA = start + 1; checkA < end; ++checkA)
                {
                    CharacterInformation checkCharInfo = _seq.CharacterInfos[checkA];
                    if (DirectionIsStrong(checkCharInfo.DirectionalData))
                    {
                        // A strong type agrees with the embedding when its parity matches its own
                        // level: L at even, or R or AL at odd. Both brackets then take that
                        // character's level.
                        if (((checkCharInfo.DirectionalData == eBidirectionalData.L && (checkCharInfo.EmbeddingLevel & 1) == 0) ||
                             checkCharInfo.DirectionalData == eBidirectionalData.R && (checkCharInfo.EmbeddingLevel & 1) != 0) ||
                            (checkCharInfo.DirectionalData == eBidirectionalData.AL && (checkCharInfo.EmbeddingLevel & 1) != 0))
                        {
                            _seq.CharacterInfos[start].EmbeddingLevel = checkCharInfo.EmbeddingLevel;
                            _seq.CharacterInfos[end].EmbeddingLevel = checkCharInfo.EmbeddingLevel;
                            break;
                        }
                        // If the first strong type inside disagrees, the nearest strong type
                        // before the opener decides. When its level matches the inner character's,
                        // the inner level is used, and otherwise the earlier character's level is
                        // used.
                        for (int checkB = start - 1; checkB >= 0; --checkB)
                        {
                            CharacterInformation checkCharInfo2 = _seq.CharacterInfos[checkB];
                            if (DirectionIsStrong(checkCharInfo2.DirectionalData))
                            {
                                if (checkCharInfo2.EmbeddingLevel == checkCharInfo.EmbeddingLevel)
                                {
                                    _seq.CharacterInfos[start].EmbeddingLevel = checkCharInfo.EmbeddingLevel;
                                    _seq.CharacterInfos[end].EmbeddingLevel = checkCharInfo.EmbeddingLevel;
                                }
                                else
                                {
                                    _seq.CharacterInfos[start].EmbeddingLevel = checkCharInfo2.EmbeddingLevel;
                                    _seq.CharacterInfos[end].EmbeddingLevel = checkCharInfo2.EmbeddingLevel;
                                }
                                break;
                            }
                        }
                        // Only the first strong character inside a pair is examined. A pair with
                        // none inside keeps its levels.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Applies N0 when bracket data is loaded, then N1 to runs of neutrals between matching
        /// sides, then N2 to whatever neutrals remain.
        /// </summary>
        private static void ResolveNeutralTypes(IsolatingRunSequence _sequence)
        {
            int charInfoCount = _sequence.CharacterInfos.Count;

            if (PairedBracketsData != null)
            {
                ResolvePairedBrackets(_sequence);
            }

            // N1: Resolve sequences of adjacent NI characters.
            for (int i = 0; i < charInfoCount; ++i)
            {
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                // N1 collects a maximal run of neutral or isolate classes. i ends on the last one,
                // and its neighbours come from the sequence or from sos and eos.
                if (DirectionIsNI(charInfo.DirectionalData))
                {
                    int niStart = (int)i;
                    List<CharacterInformation> sequence = new List<CharacterInformation>();
                    sequence.Add(charInfo);
                    ++i;
                    while (i < charInfoCount)
                    {
                        charInfo = _sequence.CharacterInfos[i];
                        if (DirectionIsNI(charInfo.DirectionalData))
                        {
                            sequence.Add(charInfo);
                            ++i;
                        }
                        else
                        {
                            --i;
                            break;
                        }
                    }
                    // Get predecessor branch...
                    eBidirectionalData predecessorDirection = niStart > 0 ? _sequence.CharacterInfos[niStart - 1].DirectionalData : _sequence.StartOfSequence;
                    // Get successor branch...
                    eBidirectionalData successorDirection = i + 1 < charInfoCount ? _sequence.CharacterInfos[i + 1].DirectionalData : _sequence.EndOfSequence;

                    // European and Arabic numbers count as R when judging the sides, so in R WS EN
                    // the WS becomes R.
                    if (predecessorDirection == eBidirectionalData.EN || predecessorDirection == eBidirectionalData.AN)
                    {
                        predecessorDirection = eBidirectionalData.R;
                    }
                    if (successorDirection == eBidirectionalData.EN || successorDirection == eBidirectionalData.AN)
                    {
                        successorDirection = eBidirectionalData.R;
                    }

                    // Unequal sides, as in L WS R, leave the run for N2.
                    if (predecessorDirection == successorDirection)
                    {
                        foreach (CharacterInformation charInfoInSequence in sequence)
                        {
                            charInfoInSequence.DirectionalData = predecessorDirection;
                        }
                    }
                }
            }


            // N2: Resolve all other NI characters into directions based on the embedding level.
            for (int i = 0; i < charInfoCount; ++i)
            {
                // N2: a neutral still unresolved takes the direction of its level, so even gives L
                // and odd gives R.
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if (DirectionIsNI(charInfo.DirectionalData))
                {
                    charInfo.DirectionalData = (charInfo.EmbeddingLevel & 1) == 0 ? eBidirectionalData.L : eBidirectionalData.R;
                }
            }
        }

        /// <summary>
        /// I1 and I2 raise each level from its resolved type. At an even level, R adds 1 and AN or
        /// EN adds 2, so R at 0 becomes 1 and EN at 0 becomes 2. At an odd level, L, AN and EN add
        /// 1, so L at 1 becomes 2.
        /// </summary>
        private static void ResolveImplicitLevels(IsolatingRunSequence _sequence)
        {
            int charInfoCount = _sequence.CharacterInfos.Count;

            for (int i = 0; i < charInfoCount; ++i)
            {
                CharacterInformation charInfo = _sequence.CharacterInfos[i];
                if ((charInfo.EmbeddingLevel & 1) == 0)
                {
                    if (charInfo.DirectionalData == eBidirectionalData.R)
                    {
                        charInfo.EmbeddingLevel += 1;
                    }
                    else if (charInfo.DirectionalData == eBidirectionalData.AN || charInfo.DirectionalData == eBidirectionalData.EN)
                    {
                        charInfo.EmbeddingLevel += 2;
                    }
                }
                else
                {
                    if (charInfo.DirectionalData == eBidirectionalData.L || charInfo.DirectionalData == eBidirectionalData.AN || charInfo.DirectionalData == eBidirectionalData.EN)
                    {
                        charInfo.EmbeddingLevel += 1;
                    }
                }
            }
        }

        /// <summary>
        /// L1 works on the characters in text order. It looks up each character's class in BidiData
        /// again, so results of earlier resolution do not affect it. Segment and paragraph
        /// separators, the whitespace or isolate controls just before them, and those at the end of
        /// the line go back to the paragraph level.
        /// </summary>
        private static void ResetEmbeddingLevels(List<CharacterInformation> _finalSequence)
        {
            int sequenceCount = _finalSequence.Count;

            // L1 take care of separator characters.
            for (int i = 0; i < sequenceCount; ++i)
            {
                CharacterInformation charInfo = _finalSequence[i];
                eBidirectionalData direction;
                if (BidiData.TryGetValue(charInfo.Character, out direction))
                {
                    if (direction == eBidirectionalData.S || direction == eBidirectionalData.B)
                    {
                        charInfo.EmbeddingLevel = ParagraphEmbeddingLevel;
                        // Scans back over whitespace and isolate controls before the separator.
                        // Characters missing from BidiData are passed over without ending the
                        // scan.
                        for (int checkIndex = i - 1; checkIndex >= 0; --checkIndex)
                        {
                            charInfo = _finalSequence[checkIndex];
                            if (BidiData.TryGetValue(charInfo.Character, out direction))
                            {
                                switch (direction)
                                {
                                    case eBidirectionalData.WS:
                                    case eBidirectionalData.LRI:
                                    case eBidirectionalData.RLI:
                                    case eBidirectionalData.FSI:
                                    case eBidirectionalData.PDI:
                                        charInfo.EmbeddingLevel = ParagraphEmbeddingLevel;
                                        continue;
                                    default:
                                        // Setting checkIndex to 0 ends the backward scan once the
                                        // for's decrement takes it below zero.
                                        checkIndex = 0;
                                        break;
                                }
                            }
                        }
                    }
                }
            }

            // Handle sequences of whitespace or isolate formatting characters at the end of the sequence:
            bool eos = false;
            // The trailing whitespace and isolate controls at the line end reset to the paragraph
            // level. The first character of another known class stops the scan through the eos
            // flag, since break inside the switch leaves only the switch.
            for (int i = sequenceCount - 1; i >= 0; --i)
            {
                if (eos)
                {
                    break;
                }
                CharacterInformation charInfo = _finalSequence[i];
                eBidirectionalData direction;
                if (BidiData.TryGetValue(charInfo.Character, out direction))
                {
                    switch (direction)
                    {
                        case eBidirectionalData.WS:
                        case eBidirectionalData.LRI:
                        case eBidirectionalData.RLI:
                        case eBidirectionalData.FSI:
                        case eBidirectionalData.PDI:
                            charInfo.EmbeddingLevel = ParagraphEmbeddingLevel;
                            continue;
                        default:
                            eos = true;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Re-order characters with embedding levels equal to or higher, and odd embedding levels lower than the maximum encountered embedding level greater than 1.
        /// </summary>
        /// <param name="_finalSequence">Final sequence to operate on.</param>
        private static void ReorderResolvedLevels(List<CharacterInformation> _finalSequence)
        {
            // Collects the distinct non-zero levels and the smallest odd one. If no odd level
            // exists, smallestOddLevel stays int.MaxValue and the outer loop below does not run,
            // so levels like all 2 cause no reversal.
            int smallestOddLevel = int.MaxValue;
            List<int> encounteredLevels = new List<int>();
            int finalSequenceCount = _finalSequence.Count;
            for (int i = 0; i < finalSequenceCount; ++i)
            {
                int embeddingLevel = _finalSequence[i].EmbeddingLevel;
                if (embeddingLevel != 0)
                {
                    if ((embeddingLevel & 1) != 0 && smallestOddLevel > embeddingLevel)
                    {
                        smallestOddLevel = embeddingLevel;
                    }
                    if (!encounteredLevels.Contains(embeddingLevel))
                    {
                        encounteredLevels.Add(embeddingLevel);
                    }
                }
            }
            // Sorted so Last() is the highest level. When every level is 0 the list is empty, and
            // Last() throws InvalidOperationException, which ApplyBidirectionalAlgorithm's catch
            // turns into the unchanged text.
            encounteredLevels = encounteredLevels.OrderBy(n => n).ToList();
            // Each level from the highest down to the lowest odd one reverses every maximal run at
            // or above it. For example, levels [0,1,1,2,2] first reverse positions 3 to 4, then
            // positions 1 to 4.
            for (int embeddingLevel = encounteredLevels.Last(); embeddingLevel >= smallestOddLevel; --embeddingLevel)
            {
                for (int i = 0; i < finalSequenceCount; ++i)
                {
                    CharacterInformation charInfo = _finalSequence[i];
                    if (charInfo.EmbeddingLevel >= embeddingLevel)
                    {
                        int start = i;
                        int end = i + 1;
                        int levelToCompare = embeddingLevel;
                        ++i;
                        while (i < finalSequenceCount)
                        {
                            // Stepping back lets the for's increment land on the lower-level
                            // character, which then fails the test and is skipped.
                            if (_finalSequence[i].EmbeddingLevel < levelToCompare)
                            {
                                --i;
                                break;
                            }
                            ++i;
                            ++end;
                        }
                        if (start != end)
                        {
                            _finalSequence.Reverse(start, end - start);
                        }
                    }
                }
            }
        }

        private static void ResolveCombiningMarks(List<CharacterInformation> _finalSequence)
        {
        }

        /// <summary>
        /// Replaces a mirrored character with its mapped partner when it resolved as R or sits at
        /// an odd level. For example, a bracket at level 1 with a mapping entry becomes its
        /// partner. It runs after reordering, so positions are already in display order.
        /// </summary>
        private static void ResolveMirroredCharacters(List<CharacterInformation> _finalSequence)
        {
            int finalSequenceCount = _finalSequence.Count;
            for (int i = 0; i < finalSequenceCount; ++i)
            {
                CharacterInformation charInfo = _finalSequence[i];
                if (BidiMirroredCharacters.Contains(charInfo.Character))
                {
                    if (charInfo.DirectionalData == eBidirectionalData.R || (charInfo.EmbeddingLevel & 1) != 0)
                    {
                        int mappedChar;
                        if (BidiMirroringMappings != null && BidiMirroringMappings.TryGetValue(charInfo.Character, out mappedChar))
                        {
                            // The cast keeps only the low 16 bits of the mapped value.
                            charInfo.Character = (char)mappedChar;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Builds the shaped text in _dest, replacing each base character from ContextualShaping
        /// with its form for the current position. Neighbours are read from _source, not from
        /// already-replaced output, so three bases A B C become initial, medial and final forms.
        /// </summary>
        public static void GetContextualShapedString(string _source, StringBuilder _dest)
        {
            // _dest is cleared first, so its old contents are discarded and it holds only this
            // call's output.
            _dest.Clear();
            for (int origIndex = 0; origIndex < _source.Length; ++origIndex)
            {
                char charToMap = _source[origIndex];
                Dictionary<eContextualForm, int> posMap;
                // The bound check skips the dictionary lookup for characters below the smallest
                // known base.
                if (charToMap >= FirstContextualShapingChar && ContextualShaping.TryGetValue(charToMap, out posMap))
                {
                    // -1 marks a missing neighbour at either end of the string. GetContextualForm
                    // treats it as not joining.
                    int prevChar = origIndex >= 1 ? _source[origIndex - 1] : -1;
                    int nextChar = origIndex < _source.Length - 1 ? _source[origIndex + 1] : -1;
                    eContextualForm form = GetContextualForm(prevChar, nextChar);
                    int mappedChar = -1;
                    // If the base has no entry for the chosen form, the original character is
                    // kept.
                    if (posMap.TryGetValue(form, out mappedChar))
                    {
                        charToMap = (char)mappedChar;
                    }
                }
                _dest.Append(charToMap);
            }
        }

        /// <summary>
        /// A neighbour counts as joining only when it is itself a base in ContextualShaping. With
        /// both neighbours joining the result is Medial, with only the previous one Final, with
        /// only the next one Initial, and with neither Isolated.
        /// </summary>
        private static eContextualForm GetContextualForm(int _prevChar, int _nextChar)
        {
            Dictionary<eContextualForm, int> dat;
            bool hasPrevious = _prevChar != -1 ? ContextualShaping.TryGetValue(_prevChar, out dat) : false;
            bool hasNext = _nextChar != -1 ? ContextualShaping.TryGetValue(_nextChar, out dat) : false;
            if (hasPrevious || hasNext)
            {
                if (hasPrevious && hasNext)
                {
                    return eContextualForm.Medial;
                }
                else if (hasPrevious && !hasNext)
                {
                    return eContextualForm.Final;
                }
                else if (!hasPrevious && hasNext)
                {
                    return eContextualForm.Initial;
                }
            }
            return eContextualForm.Isolated;
        }

        /// <summary>
        /// Apply the Bidirectional Algorithm (as described at: http://www.unicode.org/reports/tr9/) to a StringBuilder, and outputs a reordered string and a list indicating the character mappings.
        /// </summary>
        /// <param name="_text">StringBuilder contained the unprocessed text.</param>
        /// <param name="_orderMapping">Optional list to hold the character reordering mapping.</param>
        /// <returns>The reordered string after applying the Bidirectional Algorithm.</returns>
        public static string ApplyBidirectionalAlgorithm(StringBuilder _text, List<int> _orderMapping = null)
        {
            string processedString = string.Empty;
            try
            {
                // A null result means no reordering was needed, for example because no
                // right-to-left class appeared or the list emptied after X9. The text is then
                // returned unchanged with an identity mapping.
                List<CharacterInformation> processedLine = DoBidirectionalAlgorithm(_text);
                if (processedLine == null)
                {
                    processedString = _text.ToString();
                    if (_orderMapping != null)
                    {
                        // Entries are appended, so a list passed in with content keeps it and
                        // grows by _text.Length.
                        _orderMapping.AddRange(Enumerable.Range(0, _text.Length));
                    }
                }
                else
                {
                    processedString = string.Empty;
                    // Drops the isolate controls and PDI that survived X9, judged by looking up
                    // each current character in BidiData. With BidiData loaded, LRM and RLM are
                    // not in DirectionIsExplicitFormatting's set and so stay in the output.
                    processedLine.RemoveAll(c => CharIsExplicitFormatting(c.Character));
                    for (int i = 0; i < processedLine.Count; ++i)
                    {
                        CharacterInformation charInfo = processedLine[i];
                        processedString += charInfo.Character;
                        if (_orderMapping != null)
                        {
                            // Entry i holds the OriginalIndex of the character shown at output
                            // position i. For example, two R characters at level 1 swap places, so
                            // the second one's index is listed first.
                            _orderMapping.Add(charInfo.OriginalIndex);
                        }
                    }
                }
            }
            catch
            {
                // Any exception falls back to the unchanged text with an identity mapping. That
                // includes the NullReferenceException thrown when BidiData has not been loaded.
                processedString = _text.ToString();
                if (_orderMapping != null)
                {
                    _orderMapping.AddRange(Enumerable.Range(0, _text.Length));
                }
            }
            return processedString;
        }

        /// <summary>
        /// Returns the resolved characters in display order, or null when no right-to-left class is
        /// present or nothing remains after X9.
        /// </summary>
        private static List<CharacterInformation> DoBidirectionalAlgorithm(StringBuilder _text)
        {
            // X1
            eBidirectionalData singularDirection = eBidirectionalData.Unknown;
            // The out argument writes the static ParagraphEmbeddingLevel directly with the
            // first-strong-character result.
            List<CharacterInformation> charInfoList = InitialiseOrdering(_text, out ParagraphEmbeddingLevel, out singularDirection);

            // If we didn't find any directional changes, spare the effort of running the algorithm.
            if (singularDirection != eBidirectionalData.L)
            {
                // From here on the paragraph level comes from the current culture, replacing the
                // value InitialiseOrdering found.
                ParagraphEmbeddingLevel = GetCultureEmbeddingLevel();

                // Levels must be set while the embedding and override characters are still in the
                // list, because their positions decide which characters they affect.
                SetExplicitDirections(charInfoList);

                // X9 must run before run building, because BuildIsolatingRunSequences reads
                // neighbours through the renumbered StringIndex.
                RemoveObsoleteCharacters(charInfoList);

                List<IsolatingRunSequence> sequences = BuildIsolatingRunSequences(charInfoList);

                if (sequences != null)
                {
                    foreach (IsolatingRunSequence seq in sequences)
                    {
                        // Neutral rules read the classes left by the weak rules, and the implicit
                        // rules read both. So the three run in this order for each sequence.
                        ResolveWeakTypes(seq);
                        ResolveNeutralTypes(seq);
                        ResolveImplicitLevels(seq);
                    }

                    List<CharacterInformation> finalSequence = new List<CharacterInformation>();

                    foreach (IsolatingRunSequence seq in sequences)
                    {
                        finalSequence.AddRange(seq.CharacterInfos);
                    }

                    // Sequences group characters by merged run, not by text position. This sort
                    // restores text order, which L1 and L2 need.
                    finalSequence = finalSequence.OrderBy(c => c.OriginalIndex).ToList<CharacterInformation>();

                    ResetEmbeddingLevels(finalSequence);

                    ReorderResolvedLevels(finalSequence);

                    ResolveCombiningMarks(finalSequence);

                    // Mirroring runs after reordering and reads each character's final level.
                    ResolveMirroredCharacters(finalSequence);

                    return finalSequence;
                }
            }
            return null;
        }

        /// <summary>
        /// These classes count as neutrals: separators, whitespace and other neutrals, plus the
        /// four isolate classes. N1 and N2 resolve them.
        /// </summary>
        private static bool DirectionIsNI(eBidirectionalData _dir)
        {
            bool result = false;
            switch (_dir)
            {
                case eBidirectionalData.B:
                case eBidirectionalData.S:
                case eBidirectionalData.WS:
                case eBidirectionalData.ON:
                case eBidirectionalData.LRI:
                case eBidirectionalData.RLI:
                case eBidirectionalData.FSI:
                case eBidirectionalData.PDI:
                    result = true;
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Only L, R and AL count as strong. Numbers and neutrals are excluded.
        /// </summary>
        private static bool DirectionIsStrong(eBidirectionalData _dir)
        {
            bool result = false;
            switch (_dir)
            {
                case eBidirectionalData.L:
                case eBidirectionalData.R:
                case eBidirectionalData.AL:
                    result = true;
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// The three isolate initiators. PDI is handled separately wherever the code checks for
        /// matching pairs.
        /// </summary>
        private static bool DirectionIsIsolateInitiator(eBidirectionalData _dir)
        {
            bool result = false;
            switch (_dir)
            {
                case eBidirectionalData.LRI:
                case eBidirectionalData.RLI:
                case eBidirectionalData.FSI:
                    result = true;
                    break;
                default:
                    break;
            }
            return result;
        }

        private static bool DirectionIsRorAL(eBidirectionalData _dir)
        {
            bool result = false;
            if (_dir == eBidirectionalData.R || _dir == eBidirectionalData.AL)
                result = true;
            return result;
        }

        /// <summary>
        /// This set includes the isolate classes and leaves out BN. RemoveObsoleteCharacters uses
        /// the opposite choice for both.
        /// </summary>
        private static bool DirectionIsExplicitFormatting(eBidirectionalData _dir)
        {
            bool result = false;
            switch (_dir)
            {
                case eBidirectionalData.RLE:
                case eBidirectionalData.LRE:
                case eBidirectionalData.RLO:
                case eBidirectionalData.LRO:
                case eBidirectionalData.PDF:
                case eBidirectionalData.LRI:
                case eBidirectionalData.RLI:
                case eBidirectionalData.FSI:
                case eBidirectionalData.PDI:
                    result = true;
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Returns false when the tables are not loaded or when the character has no class.
        /// </summary>
        private static bool CharIsStrong(int _c)
        {
            bool result = false;
            eBidirectionalData dat;
            if (BidiData != null && BidiData.TryGetValue(_c, out dat))
            {
                return DirectionIsStrong(dat);
            }
            return result;
        }

        /// <summary>
        /// Returns false when the tables are not loaded or the character has no class, so FSI and
        /// paragraph scans do not skip past it.
        /// </summary>
        private static bool CharIsIsolateInitiator(int _c)
        {
            bool result = false;
            eBidirectionalData dat;
            if (BidiData != null && BidiData.TryGetValue(_c, out dat))
            {
                return DirectionIsIsolateInitiator(dat);
            }
            return result;
        }

        /// <summary>
        /// Public check by class when BidiData is loaded. A character with no class is not
        /// formatting.
        /// </summary>
        public static bool CharIsExplicitFormatting(int _c)
        {
            bool result = false;
            if (BidiData != null)
            {
                eBidirectionalData dat = eBidirectionalData.L;
                if (BidiData.TryGetValue(_c, out dat))
                {
                    return DirectionIsExplicitFormatting(dat);
                }
            }
            else
            {
                // The fallback used before loading recognises only these four constants.
                if (_c == RLM || _c == LRM || _c == RLO || _c == LRO)
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// With BidiData loaded this is a class lookup. Before loading, it falls back to the fixed
        /// code point ranges below.
        /// </summary>
        private static bool CharIsRorAL(int _c)
        {
            bool result = false;
            if (BidiData != null)
            {
                eBidirectionalData dat = eBidirectionalData.L;
                if (BidiData.TryGetValue(_c, out dat))
                {
                    return DirectionIsRorAL(dat);
                }
            }
            else
            {
                // The outer bounds let most characters skip every range test.
                if (_c >= 0x5BE && _c <= 0x10B7F)
                {
                    if (_c <= 0x85E)
                    {
                        if (_c == 0x5BE || _c == 0x5C0 || _c == 0x5C3 || _c == 0x5C6)
                            result = true;
                        else if (_c >= 0x5D0 && _c <= 0x5EA)
                            result = true;
                        else if (_c >= 0x5F0 && _c <= 0x5F4)
                            result = true;
                        else if (_c == 0x608 || _c == 0x60B || _c == 0x60D || _c == 0x61B)
                            result = true;
                        else if (_c >= 0x61E && _c <= 0x64A)
                            result = true;
                        else if (_c >= 0x66D && _c <= 0x66F)
                            result = true;
                        else if (_c >= 0x671 && _c <= 0x6D5)
                            result = true;
                        else if (_c >= 0x6E5 && _c <= 0x6E6)
                            result = true;
                        else if (_c >= 0x6EE && _c <= 0x6EF)
                            result = true;
                        else if (_c >= 0x6FA && _c <= 0x70D)
                            result = true;
                        else if (_c == 0x710)
                            result = true;
                        else if (_c >= 0x712 && _c <= 0x72F)
                            result = true;
                        else if (_c >= 0x74D && _c <= 0x7A5)
                            result = true;
                        else if (_c == 0x7B1)
                            result = true;
                        else if (_c >= 0x7C0 && _c <= 0x7EA)
                            result = true;
                        else if (_c >= 0x7F4 && _c <= 0x7F5)
                            result = true;
                        else if (_c == 0x7FA)
                            result = true;
                        else if (_c >= 0x800 && _c <= 0x815)
                            result = true;
                        else if (_c == 0x81A || _c == 0x824 || _c == 0x828)
                            result = true;
                        else if (_c >= 0x830 && _c <= 0x83E)
                            result = true;
                        else if (_c >= 0x840 && _c <= 0x858)
                            result = true;
                        else if (_c == 0x85E)
                            result = true;
                    }
                    else if (_c == RLM)
                    {
                        // In the fallback, the RLM constant counts as right-to-left.
                        result = true;
                    }
                    else if (_c >= 0xFB1D)
                    {
                        // Values above the basic plane can only arrive through the int parameter,
                        // not from a single char.
                        if (_c == 0xFB1D)
                            result = true;
                        else if (_c >= 0xFB1F && _c <= 0xFB28)
                            result = true;
                        else if (_c >= 0xFB2A && _c <= 0xFB36)
                            result = true;
                        else if (_c >= 0xFB38 && _c <= 0xFB3C)
                            result = true;
                        else if (_c == 0xFB3E)
                            result = true;
                        else if (_c >= 0xFB40 && _c <= 0xFB41)
                            result = true;
                        else if (_c >= 0xFB43 && _c <= 0xFB44)
                            result = true;
                        else if (_c >= 0xFB46 && _c <= 0xFBC1)
                            result = true;
                        else if (_c >= 0xFBD3 && _c <= 0xFD3D)
                            result = true;
                        else if (_c >= 0xFD50 && _c <= 0xFD8F)
                            result = true;
                        else if (_c >= 0xFD92 && _c <= 0xFDC7)
                            result = true;
                        else if (_c >= 0xFDF0 && _c <= 0xFDFC)
                            result = true;
                        else if (_c >= 0xFE70 && _c <= 0xFE74)
                            result = true;
                        else if (_c >= 0xFE76 && _c <= 0xFEFC)
                            result = true;
                        else if (_c >= 0x10800 && _c <= 0x10805)
                            result = true;
                        else if (_c == 0x10808)
                            result = true;
                        else if (_c >= 0x1080A && _c <= 0x10835)
                            result = true;
                        else if (_c >= 0x10837 && _c <= 0x10838)
                            result = true;
                        else if (_c == 0x1083C)
                            result = true;
                        else if (_c >= 0x1083F && _c <= 0x10855)
                            result = true;
                        else if (_c >= 0x10857 && _c <= 0x1085F)
                            result = true;
                        else if (_c >= 0x10900 && _c <= 0x1091B)
                            result = true;
                        else if (_c >= 0x10920 && _c <= 0x10939)
                            result = true;
                        else if (_c == 0x1093F || _c == 0x10A00)
                            result = true;
                        else if (_c >= 0x10A10 && _c <= 0x10A13)
                            result = true;
                        else if (_c >= 0x10A15 && _c <= 0x10A17)
                            result = true;
                        else if (_c >= 0x10A19 && _c <= 0x10A33)
                            result = true;
                        else if (_c >= 0x10A40 && _c <= 0x10A47)
                            result = true;
                        else if (_c >= 0x10A50 && _c <= 0x10A58)
                            result = true;
                        else if (_c >= 0x10A60 && _c <= 0x10A7F)
                            result = true;
                        else if (_c >= 0x10B00 && _c <= 0x10B35)
                            result = true;
                        else if (_c >= 0x10B40 && _c <= 0x10B55)
                            result = true;
                        else if (_c >= 0x10B58 && _c <= 0x10B72)
                            result = true;
                        else if (_c >= 0x10B78 && _c <= 0x10B7F)
                            result = true;
                    }
                }
            }
            // Reached only by the fallback path or a character with no class.
            return result;
        }

        /// <summary>
        /// Starts at 0 and is reset by ParseBidiData. If no tagged decomposition is found, it stays
        /// at int.MaxValue and GetContextualShapedString maps no character.
        /// </summary>
        private static int FirstContextualShapingChar = 0;
    }
}
