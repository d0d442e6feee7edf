using RalsaTia.Core.Branding;
using Xunit;

namespace RalsaTia.Tests;

public class BrandingTests
{
    [Fact]
    public void ThemeIsReadWithValidColoursOnly_OtherSchemaRefused()
    {
        var theme = CompanyTheme.Parse("""{"schema": 1, "version": 4, "company": {"id": "acme", "name": "ACME"}, "colors": {"Accent": "#123456", "Bg": "#80FFFFFF", "Bad": "#123", "Num": 5}}""");
        Assert.Equal((4, "acme", "ACME"), (theme.Version, theme.CompanyId, theme.CompanyName));
        Assert.Equal(new Dictionary<string, uint> { ["Accent"] = 0xFF123456, ["Bg"] = 0x80FFFFFF }, theme.Colors);
        Assert.Throws<FormatException>(() => CompanyTheme.Parse("""{"schema": 2}"""));
    }

    [Theory]
    [InlineData("https://feed.example/p.zip", 1000, true)]
    [InlineData("http://feed.example/p.zip", 1000, false)]
    [InlineData("https://feed.example/p.zip", CompanyTheme.MaxPackSize + 1, false)]
    public void FeedNeedsHttpsAndABoundedSize(string pack, long size, bool taken)
    {
        var feed = CompanyTheme.ParseFeed($$"""{"version": 3, "pack": "{{pack}}", "sha256": "{{new string('F', 64)}}", "size": {{size}}}""");
        Assert.Equal(taken ? new CompanyThemeFeed(3, pack, new string('f', 64), size) : null, feed);
    }
}
