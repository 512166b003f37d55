/*
 * Checks the shared running site as an anonymous visitor: the trends web service refuses
 * trend-view calls, and every .aspx page under site/sysapp loads with status OK.
 */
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
        Assert.StartsWith("You do not have the proper credentials", await site.NewClient().Call("wsTrends", "getPointsInTrendsDatabase"));
    }

    [Fact]
    public async Task PagesOpen()
    {
        foreach (var page in Directory.GetFiles(Path.Combine(SiteFixture.Root, "site", "sysapp"), "*.aspx"))
        {
            var (status, body) = await site.NewClient().Get("sysapp/" + Path.GetFileName(page));
            Assert.True(status == HttpStatusCode.OK, page + ": " + body);
            // The heartbeat page answers with plain text rather than a form, so it is checked for
            // its IP line instead.
            Assert.Contains(page.EndsWith("ddnsSubmit.aspx") ? "IP:" : "<form", body);
        }
    }
}
