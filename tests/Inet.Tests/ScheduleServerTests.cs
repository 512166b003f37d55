/*
 * Runs ScheduleServer.exe under mono against the shared site's SQL Server and checks its report of
 * each scheduled point's next start. RunProgram, which the Quest tests also use, copies a built
 * program folder to a temp directory, rewriting its config files, then runs the program with the
 * given arguments and returns everything it printed.
 */
using System.Diagnostics;
using System.Globalization;
using Xunit;

namespace Inet.Tests;

/// <summary>The Schedule Server program (ScheduleSupport) run as a process against the site's SQL Server stand-in.</summary>
[Collection("site")]
public class ScheduleServerTests(SiteFixture site)
{
    /// <summary>Runs a console program under mono from a copy whose config points at the test's SQL Server stand-in.</summary>
    public static string RunProgram(int sqlPort, string folder, string exe, params string[] args) => RunProgram(c => c.Replace("127.0.0.1,1433", $"127.0.0.1,{sqlPort}"), folder, exe, args);

    /// <summary>
    /// Overload that takes any config rewrite; only files ending in .config pass through it, other
    /// files are copied unchanged, and subfolders are not copied.
    /// </summary>
    public static string RunProgram(Func<string, string> config, string folder, string exe, params string[] args)
    {
        var dir = Directory.CreateTempSubdirectory("inet-program-").FullName;
        foreach (var f in Directory.GetFiles(Path.Combine(SiteFixture.Root, folder)))
            if (f.EndsWith(".config")) File.WriteAllText(Path.Combine(dir, Path.GetFileName(f)), config(File.ReadAllText(f)));
            else File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        // Arguments follow the exe path as separate list items, so each stays one argument even
        // when it contains spaces.
        var psi = new ProcessStartInfo("mono", new[] { Path.Combine(dir, exe) }.Concat(args)) { RedirectStandardOutput = true, RedirectStandardError = true };
        // A fixed LANG keeps the program's locale from depending on the machine that runs the
        // tests.
        psi.Environment["LANG"] = "en_US.UTF-8";
        using var p = Process.Start(psi);
        // Standard output is read to its end first and standard error is appended after it, giving
        // callers one string.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Directory.Delete(dir, true);
        return output;
    }

    [Fact]
    public void NextStartOfEveryScheduledPointHonoursHolidaySchedules()
    {
        var tomorrow = DateTime.Now.Date.AddDays(1);
        // Day column such as EveryMo or EveryTu: 'Every' plus the first two letters of tomorrow's
        // day name.
        var day = "Every" + tomorrow.DayOfWeek.ToString()[..2];
        // Each schedule is active and on only for tomorrow's weekday; its start and end dates are
        // years apart, and the hours give the daily window.
        long Schedule(string name, int startHour, int endHour, bool holiday) => Convert.ToInt64(site.Sql("DradaDor",
            $"INSERT INTO Schedules (Description, StartDateTime, EndDateTime, IsHoliday, IsActive, {day}) VALUES (@n, @s, @e, @h, 'True', 'True') SELECT @@IDENTITY",
            ("@n", name), ("@s", new DateTime(2020, 1, 1, startHour, 0, 0)), ("@e", new DateTime(2099, 1, 1, endHour, 0, 0)), ("@h", holiday)));
        var early = Schedule("Early start", 3, 4, false);
        var closed = Schedule("Closed day", 2, 5, true);
        // Turns off scheduling on the points already there, so only the two boilers inserted below
        // are scheduled.
        site.Sql("DradaDor", "UPDATE Points SET EnableScheduling = 'False'");
        site.Sql("DradaDor", "INSERT INTO Points (LogicName, EnableScheduling, Schedule1ID) VALUES ('Boiler A', 'True', @s)", ("@s", early));
        site.Sql("DradaDor", "INSERT INTO Points (LogicName, EnableScheduling, Schedule1ID, Schedule2ID) VALUES ('Boiler B', 'True', @s, @h)", ("@s", early), ("@h", closed));

        // 2880 minutes is a two-day look-ahead, which covers tomorrow at 3 AM.
        var lines = RunProgram(site.SqlPort, "ScheduleSupport/bin/Debug/net48", "ScheduleServer.exe", "2880").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var start = tomorrow.AddHours(3).ToString("M/d/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
        // Boiler A, with only the early schedule, starts tomorrow at 3 AM; Boiler B also has the
        // holiday schedule covering 2 to 5 AM, so it gets no start within the window.
        Assert.EndsWith("\tBoiler A\t" + start, Assert.Single(lines, l => l.Contains("Boiler A")));
        Assert.EndsWith("\tBoiler B\tNo start within 2880 minutes", Assert.Single(lines, l => l.Contains("Boiler B")));
    }
}
