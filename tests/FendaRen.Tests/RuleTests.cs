/*
 * Checks the text editor's core rules by calling its buffer, colouring, key event and token
 * helpers directly with literal inputs and expected outputs. The colouring and region checks
 * borrow a document opened through JobTests.Open. The other checks build their own TextBuffer or
 * KeyPressEvent. Undo is covered twice: once for how typed edits merge into steps, and once for
 * how a step limit interacts with the state marked as original.
 */
using System.Linq;
using Core.CoreOS.Input;
using FendaRen;
using FendaRen.Config;
using FendaRen.Input;
using FendaRen.Text;
using FendaRen.Text.TextBuffer;
using Xunit;

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void LinesSplitOnEveryBreakKindAndTheSnapshotKeepsAnEmptyLastLine()
    {
        // \r\n and \n\r each count as one break, so cd and ef start at 4 and 8 with no empty line
        // between them. The trailing lone \r still yields a final span, which the test expects as
        // (0, 0).
        var spans = LineParser.GetLineSpans("ab\r\ncd\n\ref\r");
        Assert.Equal(new[] { (0, 2), (4, 2), (8, 2), (0, 0) }, spans.Select(s => (s.Start, s.Length)));

        // A text that ends in a break keeps an empty last line in the snapshot, and an empty text
        // still has exactly one line.
        var buffer = new TextBuffer("one\r\ntwo\n");
        Assert.Equal(new[] { "one", "two", "" }, buffer.CurrentSnapshot.Lines.Select(l => l.GetText()));
        Assert.Single(new TextBuffer("").CurrentSnapshot.Lines);
    }

    [Fact]
    public void TypingMergesIntoOneUndoStepUntilItJumpsOrANonAppendableEditStarts()
    {
        var buffer = new TextBuffer("ab");
        // Every call opens its own edit before inserting. Appendable is the flag that lets the
        // edit merge into the step before it.
        void Edit(bool _appendable, int _col, string _text)
        {
            buffer.BeginEdit(new TextEditInfo { Appendable = _appendable });
            buffer.Insert(new TextPos(0, _col), _text);
        }
        // c at 2 and then d at 3 each continue where the last insert ended, so they form one step.
        // > at 0 jumps away and starts a new step, and the two non-appendable edits each stay
        // separate.
        Edit(true, 2, "c");
        Edit(true, 3, "d");
        Edit(true, 0, ">");
        Edit(false, 5, "!");
        Edit(false, 6, "?");

        // Four undos remove ?, !, > and the merged cd, in that order. A fifth undo finds nothing
        // and returns null, and the redo brings back cd in one step.
        string[] steps = { ">abcd!", ">abcd", "abcd", "ab" };
        foreach (string expected in steps)
        {
            buffer.Undo();
            Assert.Equal(expected, buffer.CurrentSnapshot.GetText());
        }
        Assert.Null(buffer.Undo());
        buffer.Redo();
        Assert.Equal("abcd", buffer.CurrentSnapshot.GetText());
    }

    [Fact]
    public void StringsAndCommentsAreColouredAndOnlyOpenBlocksCarryToTheNextLine()
    {
        Document doc = JobTests.Open("").View.GetDocument();
        eColourType end;
        // The escaped quote inside "a\"b" does not end the string, @'c' forms one single-quoted
        // span, and // colours the rest of the line as a comment. With nothing left open, the line
        // ends in Invalid.
        var spans = ColourCoding.GetSpansForText("x = \"a\\\"b\" + @'c'; // d", eColourType.None, doc, out end, 0);
        Assert.Equal(new[] { eColourType.PlainText, eColourType.DoubleQuotedString, eColourType.PlainText, eColourType.SingleQuotedString, eColourType.PlainText, eColourType.Comment },
            spans.Select(s => s.type));
        Assert.Equal(eColourType.Invalid, end);

        ColourCoding.GetSpansForText("a /* open", eColourType.None, doc, out end, 0);
        Assert.Equal(eColourType.GlobalComment, end);
        spans = ColourCoding.GetSpansForText("still */ b", end, doc, out end, 1);
        Assert.Equal((eColourType.GlobalComment, 8), (spans[0].type, spans[0].span.Length));
        Assert.Equal(eColourType.Invalid, end);

        // A verbatim @" string left open carries DoubleQuotedString to the next line, where
        // "two\"" (4 characters) closes it.
        ColourCoding.GetSpansForText("s = @\"one", eColourType.None, doc, out end, 0);
        Assert.Equal(eColourType.DoubleQuotedString, end);
        spans = ColourCoding.GetSpansForText("two\" + x", end, doc, out end, 1);
        Assert.Equal((eColourType.DoubleQuotedString, 4), (spans[0].type, spans[0].span.Length));
    }

    [Fact]
    public void NestedRegionsPairEachEndWithTheNearestOpenStartAndUnclosedOnesAreDropped()
    {
        // Each #endregion closes the nearest region still open: B at 1 ends at 2, C at 4 ends at
        // 5, and A at 0 ends at 6. D at 7 never closes, so it gives no fold start.
        var d = JobTests.Open("#region A\n#region B\n#endregion\nx\n#region C\n#endregion\n#endregion\n#region D");
        var starts = d.Render().TextLines.Where(t => t.bFoldStart).Select(t => (t.LineNumber, t.RegionEndLine));
        Assert.Equal(new[] { (0, 6), (1, 2), (4, 5) }, starts);
    }

    [Theory]
    [InlineData(KeyModifiers.LControl, "CTRL+Z")]
    [InlineData(KeyModifiers.RControl | KeyModifiers.LShift, "CTRL+SHIFT+Z")]
    [InlineData(KeyModifiers.LMeta | KeyModifiers.RAlt, "Command+ALT+Z")]
    public void OneSideOfAModifierIsEnoughForAKeyCombo(KeyModifiers _mods, string _combo)
    {
        // Either the left or the right key of a modifier produces the same name. Meta is named
        // Command, and the names join with + ahead of the key.
        Assert.Equal(_combo, new KeyPressEvent(Key.Z, _mods).KeyCombo);
    }

    [Theory]
    [InlineData(0, "ba", "ba")]
    [InlineData(2, "edcba", "dcba")]
    public void AnUndoLimitDropsTheOldestStepsAndTheSavedStateStaysReachable(int _limit, string _edited, string _undone)
    {
        // With a limit of 0 no step is kept, so the undo leaves "ba" unchanged and the buffer
        // stays modified. With a limit of 2, five edits keep only the newest steps, yet undoing e
        // returns to the state marked as original, so Modified is false.
        var buffer = new TextBuffer("", _limit);
        buffer.SetPaused(false); // as an IME composition ends
        void Edit(string _text)
        {
            buffer.BeginEdit(new TextEditInfo());
            buffer.Insert(new TextPos(0, 0), _text);
        }
        Edit("a");
        Edit("b");
        if (_limit > 0)
        {
            Edit("c");
            Edit("d");
            buffer.MarkCurrentStateAsOriginal();
            Edit("e");
        }
        Assert.Equal(_edited, buffer.CurrentSnapshot.GetText());
        buffer.Undo();
        Assert.Equal(_undone, buffer.CurrentSnapshot.GetText());
        Assert.Equal(_limit == 0, buffer.Modified);
    }

    [Fact]
    public void PreviousTokenOnAnEmptyLineIsTheLineStart()
    {
        // An index past the end of an empty string gives 0. In "var speed", starting from the end,
        // the previous token starts at 4, the s of speed.
        Assert.Equal(0, TextUtil.PreviousTokenIndex("", 3));
        Assert.Equal(4, TextUtil.PreviousTokenIndex("var speed", 9));
    }
}
