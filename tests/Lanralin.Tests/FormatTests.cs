/*
 * Checks LanralinFormat through the text ApplyTo returns, what TryParse reads back and the
 * properties it takes from a format string. Every formatting case goes through F, which builds a
 * new format object for each call and uses a width of 25 unless the case passes a narrower one.
 */
using System;
using Lanralin;
using Xunit;

public class LanralinFormatTests
{
    /// <summary>
    /// At width 25 every result in the non-width tests fits, so only the width test reaches the
    /// later options or trimming.
    /// </summary>
    static string F(string fmt, double v, int width = 25) { return new LanralinFormat(fmt).ApplyTo(width, v); }

    [Fact]
    public void OneSectionFormatsAsDotNetDoes()
    {
        Assert.Equal("1,234.50", F("#,##0.00", 1234.5));
        Assert.Equal("-1,234.50", F("#,##0.00", -1234.5));
    }

    [Fact]
    public void SignFormatsMakeTheirSections()
    {
        // A leading plus puts a sign on positive and negative values, but zero gets none.
        Assert.Equal("+1.5", F("+0.0", 1.5));
        Assert.Equal("-1.5", F("+0.0", -1.5));
        Assert.Equal("0.0", F("+0.0", 0));
        Assert.Equal("1.5", F("0.0-", 1.5));
        Assert.Equal("1.5-", F("0.0-", -1.5));
        // Parentheses around a single section format the negative case, so 2 prints bare and -2
        // prints as (2.0), the same as the explicit two-section format.
        Assert.Equal("2.0", F("(0.0)", 2));
        Assert.Equal("(2.0)", F("(0.0)", -2));
        Assert.Equal("(2.0)", F("0.0;(0.0)", -2));
        Assert.Equal("0.0", F("0.0;(0.0)", 0));
        Assert.Equal("zero", F("0;-0;zero", 0));
    }

    [Fact]
    public void ConditionSectionsAreTestedFirst()
    {
        // A bracketed condition is tried before the plain section. 12000 passes >1000 and the
        // trailing comma scales it to 12 before the K; 50 fails the condition and falls to 0.
        Assert.Equal("12K", F("[>1000]0,K;0", 12000));
        Assert.Equal("50", F("[>1000]0,K;0", 50));
        Assert.Equal("=7", F("[=7]=0;[<>7]0.0", 7));
        Assert.Equal("8.0", F("[=7]=0;[<>7]0.0", 8));
        // When no section's condition holds (3 is neither below 0 nor at least 5), the result is
        // the *<?>* marker.
        Assert.Equal("*<?>*", F("[<0]0;[>=5]0", 3));
    }

    [Fact]
    public void WidthTriesEachOptionThenTrims()
    {
        // Options split by '|' are tried in order. 12,345.67 fits in 9 characters; at 6 only the
        // integer option 12,346 fits; at 3 neither fits, so the value is shortened to 12K.
        Assert.Equal("12,345.67", F("#,##0.00|#,##0", 12345.67, 9));
        Assert.Equal("12,346", F("#,##0.00|#,##0", 12345.67, 6));
        Assert.Equal("12K", F("#,##0.00|#,##0", 12345.67, 3));
        Assert.Equal("1M", F("#,##0", 1234567, 2));
        Assert.Equal("12K", F("#,##9", 12345.67, 3));
        Assert.Equal("91K", F(@"\9#", 1234.5, 3));
        Assert.Equal("*?*", F("#,##0", 12345.67, 1));
    }

    [Fact]
    public void ApplyToObject()
    {
        var f = new LanralinFormat("0.00");
        // Integers and doubles format as numbers, DateTime.MinValue gives empty text and a string
        // passes through as is.
        Assert.Equal("5.00", f.ApplyTo(25, (object)5));
        Assert.Equal("2.50", f.ApplyTo(25, (object)2.5));
        Assert.Equal("", f.ApplyTo(25, (object)DateTime.MinValue));
        Assert.Equal("abc", f.ApplyTo(25, (object)"abc"));
        Assert.Equal("2020-01-02", new LanralinFormat("yyyy-MM-dd").ApplyTo(25, (object)new DateTime(2020, 1, 2)));
    }

    [Fact]
    public void TryParseUnscales()
    {
        double f;
        // Parsing undoes the scaling: each trailing comma stands for 1000, so 12K reads as 12000
        // and 3 under ',,M' as 3000000, while a percent divides by 100.
        Assert.True(new LanralinFormat("#,##0,K").TryParse("12K", out f));
        Assert.Equal(12000, f);
        Assert.True(new LanralinFormat("#,##0,,M").TryParse("3", out f));
        Assert.Equal(3000000, f);
        Assert.True(new LanralinFormat("0%").TryParse("50%", out f));
        Assert.Equal(0.5, f);
        Assert.True(new LanralinFormat("0.0-").TryParse("-7.5", out f));
        Assert.Equal(-7.5, f);
        Assert.False(new LanralinFormat("0.0").TryParse("abc", out f));
        Assert.False(new LanralinFormat("0.0").TryParse("", out f));
    }

    [Fact]
    public void PropertiesReadTheFormat()
    {
        var money = new LanralinFormat("#,##0.00;(#,##0.00)");
        Assert.Equal(2, money.DecimalPlaces);
        Assert.True(money.GroupThousands);
        Assert.True(money.UseParenthesisForNegative);
        Assert.False(money.ShowPlus);
        Assert.False(money.TruncateZeroes);
        Assert.False(money.IsPercent);
        Assert.Equal(1, money.DivideBy);
        // The '#' after the point makes TruncateZeroes true.
        var plus = new LanralinFormat("+0.0#");
        Assert.True(plus.ShowPlus);
        Assert.True(plus.TruncateZeroes);
        Assert.False(plus.GroupThousands);
        Assert.False(plus.UseParenthesisForNegative);
        Assert.True(new LanralinFormat("0%").IsPercent);
        Assert.Equal(0, new LanralinFormat("0").DecimalPlaces);
        // Two trailing commas give 1000000 and one before '.0' gives 1000, but four commas are
        // expected to give 1.
        Assert.Equal(1000000, new LanralinFormat("#,##0,,").DivideBy);
        Assert.Equal(1000, new LanralinFormat("0,.0").DivideBy);
        Assert.Equal(1, new LanralinFormat("0,,,,").DivideBy);
        Assert.Equal(0, new LanralinFormat("").DecimalPlaces);
    }
}
