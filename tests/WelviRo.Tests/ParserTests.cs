using WelviRo;

namespace WelviRo.Tests;

public class ParserTests
{
    [Fact]
    public void DelimitersComeFromMshAndMissingOnesFallBack()
    {
        var custom = Hl7EncodingCharacters.FromLines(new[] { "PID|1", "MSH#*@!#APP#FAC" });
        Assert.Equal(new Hl7EncodingCharacters('#', '*', '@', '!', '&'), custom);
        Assert.Same(Hl7EncodingCharacters.Default, Hl7EncodingCharacters.FromMessage("MSH|^~"));
    }
}
