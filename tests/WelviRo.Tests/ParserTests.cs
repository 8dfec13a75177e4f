/*
 * Tests the HL7 reading and parsing helpers on in-memory strings and temporary files. The areas
 * covered are delimiter discovery from the MSH header, splitting plain and gzip-wrapped MLLP input
 * into messages with byte offsets, building the segment and field tree, detecting where a message
 * starts, normalising line endings, choosing the patient ID, removing PHI, and the display text of
 * segment statistics and example values. Each file-based test writes a uniquely named temp file
 * and deletes it in a finally block.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using WelviRo;

namespace WelviRo.Tests;

public class ParserTests
{
    /// <summary>
    /// The two headers use the standard delimiters and differ in trigger event and control ID, so
    /// the split tests can tell the messages apart.
    /// </summary>
    private const string Msh1 = "MSH|^~\\&|SND|FAC|RCV|FAC|20240101120000||ADT^A01|MSG1|P|2.5";
    private const string Msh2 = "MSH|^~\\&|SND|FAC|RCV|FAC|20240101120500||ADT^A08|MSG2|P|2.5";

    [Fact]
    public void DelimitersComeFromMshAndMissingOnesFallBack()
    {
        // The MSH line is found even when it is not first. Here '#' is the field separator and the
        // encoding field "*@!" supplies component '*', repetition '@' and escape '!', so the
        // missing subcomponent character falls back to '&'.
        var custom = Hl7EncodingCharacters.FromLines(new[] { "PID|1", "MSH#*@!#APP#FAC" });
        Assert.Equal(new Hl7EncodingCharacters('#', '*', '@', '!', '&'), custom);
        // Only two encoding characters are given, both matching the defaults, and Assert.Same
        // requires the shared Default instance itself rather than an equal copy.
        Assert.Same(Hl7EncodingCharacters.Default, Hl7EncodingCharacters.FromMessage("MSH|^~"));
    }

    /// <summary>
    /// The same path-based reader handles both the plain and the gzip files below, so format
    /// detection happens inside ReadMessagesAsync.
    /// </summary>
    private static async Task<List<Hl7Message>> ReadAll(string path)
    {
        var list = new List<Hl7Message>();
        await foreach (var m in Hl7StreamReader.ReadMessagesAsync(path, CancellationToken.None))
            list.Add(m);
        return list;
    }

    [Fact]
    public async Task LineFileSplitsAtEachHeaderWithByteOffsetsAndDropsLeadingText()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        string first = Msh1 + "\rPID|1||12345\r";
        string second = Msh2 + "\rPID|1||67890\r";
        // The leading "not hl7\r" is dropped. It is 8 ASCII bytes, which is why the first
        // message's offset is 8.
        File.WriteAllText(path, "not hl7\r" + first + second);
        try
        {
            var messages = await ReadAll(path);

            Assert.Equal(2, messages.Count);
            Assert.Equal(first, messages[0].Raw);
            Assert.Equal(8, messages[0].Offset);
            Assert.Equal(second, messages[1].Raw);
            // All content is ASCII, so character counts equal byte counts and the second message
            // starts right after the first.
            Assert.Equal(8 + first.Length, messages[1].Offset);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task MllpFramesAreReadFromInsideGzip()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dat");
        string first = Msh1 + "\rPID|1||12345\r";
        string second = Msh2 + "\rPID|1||67890\r";
        // Each frame is 0x0B, the message, then 0x1C and CR. The second offset is 1 + first.Length
        // + 2 + 1, which equals first.Length + 4.
        byte[] framed = Encoding.UTF8.GetBytes("\x0b" + first + "\x1c\r\x0b" + second + "\x1c\r");
        using (var file = File.Create(path))
        using (var gz = new GZipStream(file, CompressionMode.Compress))
            gz.Write(framed);
        try
        {
            var messages = await ReadAll(path);

            Assert.Equal(new[] { first, second }, messages.Select(m => m.Raw));
            // Offsets count decompressed bytes and point just past each start block.
            Assert.Equal(new long[] { 1, first.Length + 4 }, messages.Select(m => m.Offset));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void TreeHasOneNodePerSegmentWithMshShiftRepetitionsAndNumberedRepeats()
    {
        // PID-2 is empty and PID-3 holds two repetitions. OBX occurs twice, so it exercises the
        // repeat numbering.
        var root = Hl7Parser.ParseToTree(Msh1 + "\rPID|1||123~456||DOE^JOHN\rOBX|1|TX|||a\rOBX|2|TX|||b");

        Assert.Equal(new[] { "MSH", "PID", "OBX", "OBX" }, root.Children.Select(n => n.Segment));
        // Only segments that occur more than once get a "#n" label, and PID occurs once.
        Assert.DoesNotContain("#", root.Children[1].Display);
        Assert.StartsWith("OBX #1", root.Children[2].Display);
        Assert.StartsWith("OBX #2", root.Children[3].Display);

        var msh = root.Children[0];
        // MSH-1 is the field separator itself, which shifts MSH numbering by one. MSG1 sits at
        // split index 9 but is field 10.
        Assert.Equal("|", msh.Children.Single(n => n.FieldIndex == 1).Value);
        var encoding = msh.Children.Single(n => n.FieldIndex == 2);
        Assert.True(encoding.IsEncodingCharacters);
        // The encoding field is flagged and split into one child per character instead of being
        // parsed with its own delimiters.
        Assert.Equal(new[] { "^", "~", "\\", "&" }, encoding.Children.Select(n => n.Value));
        Assert.Equal("MSG1", msh.Children.Single(n => n.FieldIndex == 10).Value);

        // PID-2 is empty and gets no node; PID-3 repeats and gets one node a repetition.
        var pid = root.Children[1];
        Assert.DoesNotContain(pid.Children, n => n.FieldIndex == 2);
        var ids = pid.Children.Where(n => n.FieldIndex == 3).ToList();
        // Repetition indexes are 1-based.
        Assert.Equal(new[] { 1, 2 }, ids.Select(n => n.RepetitionIndex));
        Assert.Equal(new[] { "123", "456" }, ids.Select(n => n.Value));
    }

    [Fact]
    public void MessageStartNeedsUpperCaseMshAndTwoEncodingCharacters()
    {
        Assert.True(Hl7Parser.IsMessageStartLine(Msh1));
        // A lowercase segment name is rejected, as is a header with only one encoding character.
        Assert.False(Hl7Parser.IsMessageStartLine("msh|^~\\&|SND"));
        Assert.False(Hl7Parser.IsMessageStartLine("MSH|^|SND"));
        // The index returned is 6, the length of "PID|1\r" before the header.
        Assert.Equal(6, Hl7Parser.IndexOfMessageStart("PID|1\r" + Msh1));
    }

    [Fact]
    public void WindowsLineEndingsBecomeOneSegmentBreak()
    {
        Assert.Equal("MSH|a\rPID|1\r", Hl7LineEndings.Normalize("MSH|a\r\nPID|1\r\n"));
    }

    [Fact]
    public void PatientIdComesFromTheRepetitionWhoseLastComponentIsMr()
    {
        // The first repetition ends in PI and the second in MR. The MR one is chosen even though
        // it comes second.
        Assert.Equal("123", Hl7Msh.ParsePidFields(Msh1 + "\rPID|1||X9^^^HOSP^PI~123^^^HOSP^MR||DOE^JANE").PatientId);
    }

    [Fact]
    public void PhiRemovalReachesScheduleContactsAndSegmentsAfterWindowsLineEndings()
    {
        // Segments are joined with CRLF. The 11 pipes after "SCH|A1" place the name in SCH-12, the
        // phone in SCH-13 and the address in SCH-14.
        string output = PhiRemover.RemovePhi(Msh1 + "\r\nPID|1||123^^^H^MR||ZYLSTRA^QUENTIN\r\nSCH|A1" + new string('|', 11)
            + "DOE^JOHN|5551234567|1 ELM ST^^SPRINGFIELD^IL^62701");

        Assert.DoesNotContain("ZYLSTRA", output);
        Assert.DoesNotContain("5551234567", output);
        Assert.DoesNotContain("ELM ST", output);
    }

    [Fact]
    public void CountsTakeTheSingularOnlyForOne()
    {
        // The singular form is used only for exactly 1. Larger counts get the plural and grouped
        // digits, so 1234 becomes "1,234 messages".
        Assert.Equal("1 message", new SegmentStatRow("PID", 1, 1, "", 1, 1, 1).MessagesText);
        Assert.Equal("1,234 messages", new SegmentStatRow("PID", 1234, 1, "", 1234, 1, 1).MessagesText);
    }

    [Fact]
    public void LongExampleValueIsCutToFortyCharactersAndLabelledWithItsSize()
    {
        var examples = new ExampleValues();
        string value = new string('x', 50);
        // The padded value is trimmed to 50 characters. The later "second" does not replace it, so
        // the first stored value is the one kept.
        examples.StoreValue(default, "  " + value + "  ");
        examples.StoreValue(default, "second");

        // The value is cut to 40 characters and labelled with the trimmed size of 50.
        Assert.Equal(new string('x', 40) + "…[50 B]", examples.Get(default));
    }
}
