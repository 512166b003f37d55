/*
 * Tests the web-user and enterprise-site services of the running site: login and session, user
 * editing rights, DDNS records and the heartbeat page. A second site fixture on its own ports lets
 * one test check that user changes made on the first site are replayed on a site listed in the
 * DDNS table. Log checks count matching rows in InetLogs before and after a call, because log rows
 * accumulate across tests. Rows a test adds to shared tables are removed when later tests would
 * otherwise see them.
 */
using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>A second site with its own SQL Server stand-in, for the enterprise proxy.</summary>
public class SecondSite : SiteFixture
{
    /// <summary>
    /// Same fixture as the main site, started on a different pair of ports.
    /// </summary>
    public SecondSite() : base(18090, 11443) { }
}

[Collection("site")]
public class UsersTests(SiteFixture site, SecondSite second) : IClassFixture<SecondSite>
{
    static readonly XNamespace Ns = "http://services.example/";

    /// <summary>
    /// Sends the user element whole as the user parameter of an updateUser SOAP call. The same call
    /// serves as the refusal check when the caller lacks the editing right.
    /// </summary>
    static Task<string> Update(Client c, XElement user) =>
        c.Soap("wsWebUsers", "http://services.example/", "updateUser", new XElement(Ns + "updateUser", new XElement(Ns + "user", user)));

    /// <summary>
    /// Returns null when no user has that name and throws if more than one does.
    /// </summary>
    static async Task<XElement> UserNamed(Client c, string name) =>
        XElement.Parse(await c.Call("wsWebUsers", "getAllUsers")).Elements("user").SingleOrDefault(u => u.Element("UserName").Value == name);

    /// <summary>
    /// Counts log messages that contain the text. Tests compare against the count taken before the
    /// call, not against a fixed number.
    /// </summary>
    long Logged(string text) => Convert.ToInt64(site.Sql("InetLogs", "SELECT COUNT(*) FROM Logs WHERE Message LIKE @m", ("@m", "%" + text + "%")));

    [Fact]
    public async Task LoginSetsTheSessionAndAWrongPasswordDoesNot()
    {
        var admin = await site.Admin();
        var me = XElement.Parse(await admin.Call("wsWebUsers", "getCurrentUser"));
        Assert.Equal("admin", me.Element("UserName").Value);
        // The current user comes back with its password blanked.
        Assert.Equal("", me.Element("Password").Value);

        var stranger = site.NewClient();
        const string wrong = "User: admin tried access user information with the wrong UserName or Password";
        var wrongBefore = Logged(wrong);
        // A wrong password still answers with the user name alone, but it writes one log row and
        // sets no session. The next two calls confirm that the session was not set.
        Assert.Equal("admin", await stranger.Call("wsWebUsers", "getUserInfo", ("userName", "admin"), ("password", "wrong")));
        Assert.Equal(wrongBefore + 1, Logged(wrong));
        Assert.Equal("No user is logged in", await stranger.Call("wsWebUsers", "getCurrentUser"));
        Assert.Equal("Error 1: User is not allowed to modify web-users", await stranger.Call("wsWebUsers", "getAllUsers"));
    }

    [Fact]
    public async Task LoginPageFormLogsIn()
    {
        var browser = site.NewClient();
        var (_, page) = await browser.Get("sysapp/QLogin.aspx");
        // Takes the form's action attribute and resolves it against the login page's URL, so that
        // both relative and absolute actions work.
        var action = System.Text.RegularExpressions.Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value;
        var answer = await browser.Post(new Uri(new Uri(site.Url + "sysapp/QLogin.aspx"), action).ToString(), new Dictionary<string, string> { ["userName"] = "admin", ["password"] = "admin" });
        // The login answer contains the user record as HTML-escaped XML.
        Assert.Contains("&lt;UserName&gt;admin&lt;/UserName&gt;", answer);
        Assert.Contains("admin", await browser.Call("wsWebUsers", "getCurrentUser"));
    }

    [Fact]
    public async Task UsersAreAddedUpdatedAndDeletedByAnEditorOnly()
    {
        var admin = await site.Admin();
        var addedBefore = Logged("Added a new user");
        // addNewUser answers with the full user list, and the new user is its last element.
        var added = XElement.Parse(await admin.Call("wsWebUsers", "addNewUser")).Elements("user").Last();
        Assert.StartsWith("NewUser", added.Element("UserName").Value);
        Assert.Equal(addedBefore + 1, Logged("Added a new user"));

        // rename, rights and password
        added.Element("UserName").Value = "dave";
        added.Element("Password").Value = "secret";
        added.Element("AllowTrends").Value = "True";
        // The update reply names each changed field and its new value.
        Assert.Contains("Updated: UserName, to value: dave", await Update(admin, added));
        var dave = site.NewClient();
        // Logging in with the new name and password returns the user's row as XML and sets the
        // session of this client.
        var row = XElement.Parse(await dave.Call("wsWebUsers", "getUserInfo", ("userName", "dave"), ("password", "secret")));
        Assert.Equal("True", row.Element("AllowTrends").Value);
        Assert.Equal("False", row.Element("AllowEditUsers").Value);

        // dave has no right to edit users
        const string refused = "Error 1: User is not allowed to modify web-users";
        Assert.Equal(refused, await dave.Call("wsWebUsers", "getAllUsers"));
        Assert.Equal(refused, await dave.Call("wsWebUsers", "addNewUser"));
        Assert.Equal(refused, await dave.Call("wsWebUsers", "deleteUser", ("ID", "1")));
        var adminRow = await UserNamed(admin, "admin");
        // A user without the editing right cannot update another user's record either.
        Assert.Equal(refused, await Update(dave, adminRow));

        // dave may change his own record, but not his rights
        row.Element("Email").Value = "dave@new.example";
        row.Element("AllowEditUsers").Value = "True";
        // Users may update their own record, but the AllowEditUsers value they send is ignored:
        // the database still holds false.
        Assert.Contains("Updated: Email", await Update(dave, row));
        Assert.Equal(false, site.Sql("DradaDor", "SELECT AllowEditUsers FROM WebUsers WHERE ID = @id", ("@id", row.Element("ID").Value)));

        // deleteUser answers with the remaining users, so the test can check that the deleted one
        // is gone.
        var left = XElement.Parse(await admin.Call("wsWebUsers", "deleteUser", ("ID", row.Element("ID").Value)));
        Assert.DoesNotContain(left.Elements("user"), u => u.Element("UserName").Value == "dave");
        Assert.Equal(1, Logged("deleted user ID: " + row.Element("ID").Value));
    }

    [Fact]
    public async Task EnterpriseSitesAreRecordedByEditorsAndByTheirHeartbeat()
    {
        var admin = await site.Admin();
        // SetNewRecord answers "0" on success. The record is found again by its job number.
        Assert.Equal("0", await admin.Call("wsDdns", "SetNewRecord", ("ipAddressPrivate", ""), ("ipAddressPublic", "127.0.0.30"), ("jobId", 3), ("custId", 30),
            ("url1", ""), ("urlDescription1", "Third"), ("url2", ""), ("urlDescription2", ""), ("url3", ""), ("urlDescription3", ""), ("url4", ""), ("urlDescription4", ""),
            ("adminPass", "x"), ("usePrivate", false), ("getTrends", true), ("getAlarms", false)));
        var id = site.Sql("DradaDor", "SELECT ID FROM DDNS WHERE JobID = 3");
        Assert.Equal("0", await admin.Call("wsDdns", "ModifyRecord", ("id", id), ("ipAddressPrivate", ""), ("ipAddressPublic", "127.0.0.31"), ("jobId", 3), ("custId", 30),
            ("url1", ""), ("urlDescription1", "Third"), ("url2", ""), ("urlDescription2", ""), ("url3", ""), ("urlDescription3", ""), ("url4", ""), ("urlDescription4", ""),
            ("adminPass", "x"), ("usePrivate", false), ("getTrends", true), ("getAlarms", true)));
        // With isPrivate false, the URL is built from the public address that ModifyRecord stored.
        Assert.Equal("http://127.0.0.31/", await admin.Call("wsDdns", "GetHmiUrl", ("custId", 30), ("jobId", 3), ("isPrivate", false)));
        Assert.Equal(1, Logged("modified Enterprise Site. CustID: 30"));

        // the site's heartbeat records its address, name and time
        var (_, beat) = await site.NewClient().Get("sysapp/ddnsSubmit.aspx?CustID=30&JobID=3&SiteName=Third%20site");
        Assert.Equal("1okIP:127.0.0.1", beat);
        Assert.Equal("127.0.0.1", site.Sql("DradaDor", "SELECT IpAddressPrivate FROM DDNS WHERE JobID = 3"));
        Assert.Equal("Third site", site.Sql("DradaDor", "SELECT URLDescription1 FROM DDNS WHERE JobID = 3"));
        var time = (DateTime)site.Sql("DradaDor", "SELECT EventTime FROM DDNS WHERE JobID = 3");
        // EventTime is compared with UTC now, allowing two minutes either way.
        Assert.True(Math.Abs((DateTime.UtcNow - time).TotalMinutes) < 2);

        // An anonymous client cannot delete the record; the admin can, and afterwards the query
        // finds no row, so Sql returns null.
        Assert.Equal("Error 2: User not allowed to perform this operation", await site.NewClient().Call("wsDdns", "DeleteRecord", ("id", id)));
        Assert.Equal("0", await admin.Call("wsDdns", "DeleteRecord", ("id", id)));
        Assert.Null(site.Sql("DradaDor", "SELECT ID FROM DDNS WHERE JobID = 3"));
    }

    [Fact]
    public async Task EnterpriseProxyReplaysUserChangesOnTheOtherSite()
    {
        // Registers the second site as an enterprise site of the first, reachable at its own port.
        site.Sql("DradaDor", "INSERT INTO DDNS (IpAddressPrivate, IpAddressPublic, JobID, CustomerID, UseInternalSlaveIP) VALUES (@ip, 'unused.example', 2, 20, 'True')", ("@ip", $"127.0.0.1:{second.Port}"));
        // The same user is created on both sites, so that changes to it can be checked on the
        // second one.
        foreach (var s in new SiteFixture[] { site, second })
            s.Sql("DradaDor", "INSERT INTO WebUsers (UserName, Password, AccessLevel, Email, AllowTrends) VALUES ('carol', 'x', 1, 'carol@old.example', 'False')");
        try
        {
            var admin = await site.Admin(); // also logs in on the second site

            // a wrong login is not tried on the other site, and another user's login does not take over the admin's
            Assert.Equal("admin", await site.NewClient().Call("wsWebUsers", "getUserInfo", ("userName", "admin"), ("password", "wrong")));
            // A failed login on the first site writes no wrong-login row on the second.
            Assert.Equal(0L, Convert.ToInt64(second.Sql("InetLogs", "SELECT COUNT(*) FROM Logs WHERE Message LIKE '%wrong UserName%'")));
            var erin = XElement.Parse(await admin.Call("wsWebUsers", "addNewUser")).Elements("user").Last();
            erin.Element("UserName").Value = "erin";
            erin.Element("Password").Value = "erin-pass";
            await Update(admin, erin);
            // A fresh client can log in as the new user on the first site.
            Assert.Contains("<ID>", await site.NewClient().Call("wsWebUsers", "getUserInfo", ("userName", "erin"), ("password", "erin-pass")));

            var carol = await UserNamed(admin, "carol");
            carol.Element("Email").Value = "carol@new.example";
            Assert.Contains("Updated: Email", await Update(admin, carol));
            // The email change made through the first site must show up in the second site's
            // database.
            Assert.Equal("carol@new.example", second.Sql("DradaDor", "SELECT Email FROM WebUsers WHERE UserName = 'carol'"));

            await admin.Call("wsWebUsers", "deleteUser", ("ID", carol.Element("ID").Value));
            // Deleting the user through the first site also removes it from the second.
            Assert.Null(second.Sql("DradaDor", "SELECT ID FROM WebUsers WHERE UserName = 'carol'"));
            await admin.Call("wsWebUsers", "deleteUser", ("ID", erin.Element("ID").Value));
        }
        finally
        {
            // Removes the enterprise entry even when the test fails, so later tests in the
            // collection are not proxied to the second site.
            site.Sql("DradaDor", "DELETE FROM DDNS WHERE JobID = 2");
        }
    }
}
