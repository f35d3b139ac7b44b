/*
 * Tests StringUtil text helpers: truncation with an ellipsis, joining with a separator that skips
 * empty parts, key/value list and dictionary conversion, counting ASCII letters apart from other
 * letters, and splitting text that holds HTML-style format tags into plain and tagged parts.
 */
using System.Collections.Generic;
using System.Linq;
using NetMessageCommon;
using Xunit;

public class StringUtilTests
{
    [Fact]
    public void CutOffConcatAndCommaAssembly()
    {
        // A limit of 8 keeps five characters plus "...", so the result is eight long. A string
        // already within the limit comes back unchanged.
        Assert.Equal("abcde...", StringUtil.CutOff("abcdefghij", 8));
        Assert.Equal("abc", StringUtil.CutOff("abc", 8));
        Assert.Equal("a;b", StringUtil.Concat("a", "b", ";"));
        // An empty part adds no separator.
        Assert.Equal("b", StringUtil.Concat("", "b", ";"));
        Assert.Equal("a,b,c", StringUtil.AssmbleCommaSplitString("a", "b", "c"));
        // Empty parts are dropped along with their commas.
        Assert.Equal("a", StringUtil.AssmbleCommaSplitString("a", "", ""));
    }

    [Fact]
    public void KeyValueListAndDictionaryConvert()
    {
        List<StringStringKeyValue> list = StringUtil.ConvertToStringStringKeyValueList(new[] { "k1", "k2" }, new[] { "v1", "v2" });
        Assert.Equal(new[] { "k1=v1", "k2=v2" }, list.Select(kv => kv.key + "=" + kv.value));

        // The dictionary is keyed by each pair's key.
        Dictionary<string, string> dict = StringUtil.ConvertToDict(list);
        Assert.Equal("v2", dict["k2"]);
        Assert.Equal(2, dict.Count);
    }

    [Fact]
    public void AsciiAndOtherLettersAreCountedApart()
    {
        // The two non-ASCII characters are counted as other letters, and a, b and c as ASCII.
        Assert.Equal(3, StringUtil.GetAsciiLetterCount("ab中c文"));
        Assert.Equal(2, StringUtil.GetOtherLetterCount("ab中c文"));
    }

    [Fact]
    public void HtmlFormatTagSplitsTextIntoItsParts()
    {
        List<StringUtil.HtmlFormatTagInfo> parts = StringUtil.GetSubStringWithHtmlFormatTag("a<color=red>b</color>c");

        // Each part carries its full text, the text between its tags and its tag name. Plain parts
        // have a null tag.
        Assert.Equal(new[] { "a", "<color=red>b</color>", "c" }, parts.Select(p => p.contextAll));
        Assert.Equal(new[] { "a", "b", "c" }, parts.Select(p => p.contextBetweenTag));
        Assert.Equal(new[] { null, "color", null }, parts.Select(p => p.tag));

        // A tag never closed, or the outer close of nested tags, stays plain text.
        Assert.Equal(new[] { "a<b>x" }, StringUtil.GetSubStringWithHtmlFormatTag("a<b>x").Select(p => p.contextAll));
        Assert.Equal(new[] { "<b><i>x</i>", "</b>" }, StringUtil.GetSubStringWithHtmlFormatTag("<b><i>x</i></b>").Select(p => p.contextAll));
    }
}
