/*
 * Checks the EqualsTo dictionary extension, DateTimeParser's patterns and conversions, and a
 * fastJSON round trip of a small class.
 */
using System;
using System.Collections.Generic;
using FensaVio;
using Lanralin;
using Xunit;

public class DictionaryExtTests
{
    [Fact]
    public void EqualsToComparesKeysAndValues()
    {
        // Equal means the same keys with the same values in any order, null values included. A
        // null value and a different value don't match, two null dictionaries are equal, and null
        // against a dictionary is not.
        var a = new Dictionary<string, string> { { "x", "1" }, { "y", null } };
        Assert.True(a.EqualsTo(new Dictionary<string, string> { { "y", null }, { "x", "1" } }));
        Assert.False(a.EqualsTo(new Dictionary<string, string> { { "x", "2" }, { "y", null } }));
        Assert.False(a.EqualsTo(new Dictionary<string, string> { { "x", "1" }, { "z", null } }));
        Assert.False(a.EqualsTo(new Dictionary<string, string> { { "x", "1" }, { "y", "0" } }));
        Assert.False(a.EqualsTo(new Dictionary<string, string> { { "x", "1" } }));
        Assert.True(((Dictionary<string, string>)null).EqualsTo(null));
        Assert.False(a.EqualsTo(null));
    }
}

public class DateTimeParserTests
{
    /// <summary>
    /// Each case is read day first, with -, . or / between the parts and an optional time before or
    /// after the date. A two-digit year lands at 2045 for 45 but at 1975 for 75.
    /// </summary>
    [Theory]
    [InlineData("05-03-2024", 2024, 3, 5, 0, 0, 0)]
    [InlineData("5.3.24", 2024, 3, 5, 0, 0, 0)]
    [InlineData("05/03/2024", 2024, 3, 5, 0, 0, 0)]
    [InlineData("05/03/45", 2045, 3, 5, 0, 0, 0)]
    [InlineData("5/3/75", 1975, 3, 5, 0, 0, 0)]
    [InlineData("05/03/2024 13:14:15", 2024, 3, 5, 13, 14, 15)]
    [InlineData("13:14 05.03.24", 2024, 3, 5, 13, 14, 0)]
    [InlineData("05-03-24 13:14:15", 2024, 3, 5, 13, 14, 15)]
    public void TryParseExactReadsTheListedPatterns(string s, int y, int mo, int d, int h, int mi, int sec)
    {
        DateTime dt;
        Assert.True(DateTimeParser.TryParseExact(s, out dt));
        Assert.Equal(new DateTime(y, mo, d, h, mi, sec), dt);
    }

    [Fact]
    public void TimeOnlyGetsTodayAndBadInputFails()
    {
        DateTime dt;
        // A time on its own is put on today's date; a year-first date and day 32 both fail.
        Assert.True(DateTimeParser.TryParseExact("08:30", out dt));
        Assert.Equal(DateTime.Today.AddHours(8.5), dt);
        Assert.False(DateTimeParser.TryParseExact("2024-03-05", out dt));
        Assert.False(DateTimeParser.TryParseExact("32/01/2024", out dt));
    }

    [Fact]
    public void ToDateTimeTakesStringsOleDatesAndDates()
    {
        var d = new DateTime(2024, 3, 5);
        Assert.Equal(d, DateTimeParser.ToDateTime("05/03/2024"));
        // An OLE Automation double and a DateTime come back as the same date; unparseable text,
        // null and an int give MinValue.
        Assert.Equal(d, DateTimeParser.ToDateTime(d.ToOADate()));
        Assert.Equal(d, DateTimeParser.ToDateTime(d));
        Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime("not a date"));
        Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime(null));
        Assert.Equal(DateTime.MinValue, DateTimeParser.ToDateTime(5));
    }
}

public class JsonTests
{
    public class Item
    {
        public string Name;
        public string Note;
        public Dictionary<string, int> Counts;
    }

    [Fact]
    public void ToJsonLeavesNullsOutAndToObjectReadsItBack()
    {
        // Note is left null to show that null fields are left out, and the Hebrew name must come
        // out unescaped.
        var item = new Item { Name = "שלום", Counts = new Dictionary<string, int> { { "a", 1 } } };
        string text = fastJSON.json.ToJson(item);
        Assert.Equal("{\"Name\":\"שלום\",\"Counts\":{\"a\":1}}", text);
        var back = fastJSON.json.ToObject<Item>(text);
        Assert.Equal("שלום", back.Name);
        Assert.Null(back.Note);
        Assert.Equal(1, back.Counts["a"]);
        // ToRawObjec gives an object whose text has a space after each colon.
        Assert.Contains("\"a\": 1", fastJSON.json.ToRawObjec(text).ToString());
    }
}
