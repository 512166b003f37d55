using System.Net;
using Xunit;

namespace Inet.Tests;

[Collection("site")]
public class SiteTests(SiteFixture site)
{
    [Fact]
    public async Task TrendViewsRefuseAVisitorWhoIsNotLoggedIn()
    {
        Assert.Equal("<root />", await site.NewClient().Call("wsTrends", "getTrendViews"));
    }

    [Theory]
    [InlineData("sysapp/qTrends.aspx", "<form")]
    [InlineData("sysapp/QLogin.aspx", "name=\"password\"")]
    public async Task PagesOpen(string page, string expected)
    {
        var (status, body) = await site.NewClient().Get(page);
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains(expected, body);
    }
}
