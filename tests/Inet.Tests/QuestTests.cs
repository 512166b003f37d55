/*
 * Runs the QuestGenerics host program under mono against a private stub SQL Server on port 1433
 * and checks what it writes to the Quest, DradaDor and InetTrends0 databases. QuestFixture starts
 * that server once for the test class and refuses to start if something already answers on 1433;
 * on dispose it kills the server and deletes its data folder. Each QuestTests instance reseeds two
 * sites, three trendable points and one trend row per point, so every test starts from the same
 * rows in any order. Tests call Run with a method name and arguments, then compare its trimmed
 * output and the points' GatBool1 and GatInt2 columns.
 */
using System.Diagnostics;
using Xunit;

namespace Inet.Tests;

/// <summary>A SQL Server stand-in on its default port 1433, where the Quest patch's own connection strings point.</summary>
public sealed class QuestFixture : IDisposable
{
    /// <summary>
    /// The stub server process; its standard output stays redirected so the constructor can wait
    /// for its first line.
    /// </summary>
    readonly Process server;
    /// <summary>
    /// Fresh temp folder given to the server as its data directory, deleted with its contents in
    /// Dispose.
    /// </summary>
    readonly string data = Directory.CreateTempSubdirectory("inet-quest-").FullName;

    public QuestFixture()
    {
        try
        {
            // A successful connect means another server already owns 1433, and the throw below
            // then escapes because only SocketException is caught; a refused connect falls through
            // to start the stub.
            using var probe = new System.Net.Sockets.TcpClient("127.0.0.1", 1433);
            throw new InvalidOperationException("Port 1433 is in use (a site started with scripts/start.sh?): the Quest tests would change the data of the SQL Server there. Stop it first (scripts/stop.sh).");
        }
        catch (System.Net.Sockets.SocketException) { }
        // Starts the Debug build of the stub from the repository root found by SiteFixture,
        // loading its schema from the db folder; that build must exist before the tests run.
        server = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(SiteFixture.Root, "stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"), "--port", "1433", "--data", data, "--schema", Path.Combine(SiteFixture.Root, "db") }) { RedirectStandardOutput = true });
        // Blocks until the stub prints its first line, so no query is sent before it listens; its
        // output is not read after that.
        server.StandardOutput.ReadLine(); // listening
    }

    public object Sql(string database, string sql, params (string, object)[] args) => SiteFixture.Sql(1433, database, sql, args);

    /// <summary>
    /// Each run copies the host program with 1433 in its config and trims the output, so callers
    /// compare bare values such as True.
    /// </summary>
    public string Run(params string[] args) => ScheduleServerTests.RunProgram(1433, "QuestGenerics/bin/Debug/net48", "QuestHost.exe", args).Trim();

    public void Dispose()
    {
        // Kill, then wait for exit before deleting the data folder, so the process no longer holds
        // its files.
        server.Kill();
        server.WaitForExit();
        Directory.Delete(data, true);
    }
}

/// <summary>The Quest dedicated-services patch (QuestGenerics) run through its host program.</summary>
public class QuestTests : IClassFixture<QuestFixture>
{
    readonly QuestFixture quest;
    /// <summary>
    /// IDs of the seeded rows: north and south are Sites, while stale, fresh and other are Points
    /// whose single trends are 3 days, 1 hour and 2 days old.
    /// </summary>
    readonly long north, south, stale, fresh, other;

    public QuestTests(QuestFixture quest)
    {
        this.quest = quest;
        // xUnit builds a new instance for each test, so this constructor clears and reseeds the
        // tables before every fact, while the fixture's server is shared.
        quest.Sql("Quest", "DELETE FROM Sites DELETE FROM TrendSchedule");
        north = Convert.ToInt64(quest.Sql("Quest", "INSERT INTO Sites (LogicName, ReviewAlarmFlag) VALUES ('North campus', 'False') SELECT @@IDENTITY"));
        south = Convert.ToInt64(quest.Sql("Quest", "INSERT INTO Sites (LogicName, ReviewAlarmFlag) VALUES ('South campus', 'False') SELECT @@IDENTITY"));
        quest.Sql("DradaDor", "DELETE FROM Points");
        // Local helper that inserts a trendable point with GatBool1 false and GatInt2 zero, tied
        // to a site through GatInt3 and given a kind in GatStr2, and returns its identity.
        long Point(long site, string kind) => Convert.ToInt64(quest.Sql("DradaDor", "INSERT INTO Points (LogicName, GatInt3, GatStr2, IsTrendable, GatBool1, GatInt2) VALUES ('p', @s, @k, 'True', 'False', 0) SELECT @@IDENTITY", ("@s", site), ("@k", kind)));
        stale = Point(north, "RLY");
        fresh = Point(north, "UIN");
        other = Point(south, "BAT");
        quest.Sql("InetTrends0", "DELETE FROM Trends");
        // Timestamps are written in UTC relative to now, so the ages hold whenever the test runs;
        // the minutes the program records are later checked against these ages.
        foreach (var (point, age) in new[] { (stale, TimeSpan.FromDays(3)), (fresh, TimeSpan.FromHours(1)), (other, TimeSpan.FromDays(2)) })
            quest.Sql("InetTrends0", "INSERT INTO Trends (PointID, PointValue, TimeStamp) VALUES (@p, 1, @t)", ("@p", point), ("@t", DateTime.UtcNow - age));
    }

    (bool, int) Flag(long point)
    {
        // Reads GatBool1 as the flag and GatInt2 as a minute count in two queries; the bool cast
        // needs a non-null bit value.
        var flagged = (bool)quest.Sql("DradaDor", "SELECT GatBool1 FROM Points WHERE ID = @id", ("@id", point));
        return (flagged, Convert.ToInt32(quest.Sql("DradaDor", "SELECT GatInt2 FROM Points WHERE ID = @id", ("@id", point))));
    }

    /// <summary>
    /// Two minutes of slack cover the time between seeding and the program's run; for example, 3
    /// days is 4320 minutes, so values from 4318 to 4322 pass.
    /// </summary>
    static bool Near(int minutes, TimeSpan age) => Math.Abs(minutes - age.TotalMinutes) <= 2;

    [Fact]
    public void MainFlagsStaleTrendPointsInsideTheScheduleAndSyncsThePorts()
    {
        // outside every window: no day of the week is on
        quest.Sql("Quest", "INSERT INTO TrendSchedule (StartTime, EndTime, Interval) VALUES ('1/1/2025 1:00 AM', '1/1/2025 12:00 AM', 1)");
        // Seeds a port no machine has, so the comparison below shows that the run removed it and
        // added the ports found under /dev.
        quest.Sql("Quest", "DELETE FROM LocalPorts INSERT INTO LocalPorts (PortName, Baud) VALUES ('/dev/ttyGONE', 9600)");
        Assert.Equal("True", quest.Run());
        Assert.False(Flag(stale).Item1);

        // Expected ports are every /dev entry whose name starts with ttyS, ttyUSB or ttyACM,
        // sorted so they can be compared with the sorted table contents.
        var machinePorts = new[] { "/dev/ttyS", "/dev/ttyUSB", "/dev/ttyACM" }.SelectMany(p => Directory.GetFiles("/dev", Path.GetFileName(p) + "*")).Order().ToList();
        // STRING_AGG gives null on an empty table, which becomes an empty list here, so a machine
        // without serial devices still matches.
        var ports = (quest.Sql("Quest", "SELECT STRING_AGG(PortName, ',') FROM LocalPorts") as string ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Order();
        Assert.Equal(machinePorts, ports);

        // inside a window that spans the whole day, every day
        quest.Sql("Quest", "UPDATE TrendSchedule SET Sun = 'True', Mon = 'True', Tue = 'True', Wed = 'True', Thu = 'True', Fri = 'True', Sat = 'True'");
        Assert.Equal("True", quest.Run());
        var (flagged, minutes) = Flag(stale);
        // With every day on, stale must be flagged with about 3 days of minutes and other (2 days)
        // flagged too, while fresh (1 hour) stays unflagged.
        Assert.True(flagged && Near(minutes, TimeSpan.FromDays(3)));
        Assert.False(Flag(fresh).Item1);
        Assert.True(Flag(other).Item1);
    }

    [Fact]
    public void LoadAllSiteLogsFlagsTheTrendPointsOfEverySite()
    {
        Assert.Equal("True", quest.Run("LoadAllSiteLogs"));
        // Unlike Main, this method flags fresh as well and records about 60 minutes for it.
        Assert.True(Near(Flag(fresh).Item2, TimeSpan.FromHours(1)) && Flag(fresh).Item1);
        Assert.True(Flag(other).Item1);
    }

    [Fact]
    public void LoadSpecificSiteLogsFlagsOnlyThoseSites()
    {
        // Passes the south site's id as a text argument; its point must be flagged, and the north
        // point stale must stay unflagged.
        Assert.Equal("True", quest.Run("LoadSpecificSiteLogs", south.ToString()));
        Assert.True(Flag(other).Item1);
        Assert.False(Flag(stale).Item1);
    }

    [Fact]
    public void AlarmsSiteIdsAndNames()
    {
        Assert.Equal("True", quest.Run("LoadAllSiteAlarms"));
        // Both seeded sites start with ReviewAlarmFlag 'False', so a count of 2 shows that the run
        // set it on each.
        Assert.Equal(2L, Convert.ToInt64(quest.Sql("Quest", "SELECT COUNT(*) FROM Sites WHERE ReviewAlarmFlag = 1")));
        // The ids must come back comma-separated in insertion order, north then south.
        Assert.Equal(new[] { north, south }, quest.Run("GetAllSiteIDs").Split(',').Select(long.Parse));
        Assert.Equal("South campus", quest.Run("SiteIdToLogicName", south.ToString()));
        // The same method maps a name back to its id, and an unknown id such as 999 yields a
        // fallback label instead of an error.
        Assert.Equal(north.ToString(), quest.Run("SiteIdToLogicName", "North campus"));
        Assert.Equal("QuestSite #999", quest.Run("SiteIdToLogicName", "999"));
    }
}
