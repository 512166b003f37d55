using System.Diagnostics;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace Inet.Tests;

/// <summary>Starts the site (scripts/start.sh) on a test port for the whole run and stops it afterwards.</summary>
public sealed class SiteFixture : IDisposable
{
    public static readonly string Root = FindRoot();
    public const int Port = 18080;
    public string Url => $"http://127.0.0.1:{Port}/";

    public SiteFixture()
    {
        Run("scripts/stop.sh");
        if (Run("scripts/start.sh") != 0) throw new InvalidOperationException("the site did not start");
    }

    public void Dispose() => Run("scripts/stop.sh");

    public static int Run(string script)
    {
        var psi = new ProcessStartInfo("bash", Path.Combine(Root, script)) { WorkingDirectory = Root };
        psi.Environment["INET_PORT"] = Port.ToString();
        using var p = Process.Start(psi);
        p.WaitForExit();
        return p.ExitCode;
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "scripts", "start.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>A browser-like client with its own session cookie.</summary>
    public Client NewClient() => new Client(Url);
}

public sealed class Client
{
    readonly HttpClient http;
    public Client(string url) => http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(100) };

    public async Task<(HttpStatusCode, string)> Get(string path)
    {
        var r = await http.GetAsync(path);
        return (r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    /// <summary>Calls a web method over HTTP POST and returns the string it answers.</summary>
    public async Task<string> Call(string service, string method, params (string, object)[] args)
    {
        var form = new FormUrlEncodedContent(args.Select(a => new KeyValuePair<string, string>(a.Item1, Convert.ToString(a.Item2, System.Globalization.CultureInfo.InvariantCulture))));
        var r = await http.PostAsync($"{service}.asmx/{method}", form);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        return XDocument.Parse(body).Root.Value;
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
