/*
 * Shared plumbing for the tests. SiteFixture runs the repository's start and stop scripts, passing
 * ports and a data folder through environment variables, and it also opens one-shot SQL
 * connections and hands out HTTP clients. Client talks to the site's .asmx services by plain GET,
 * form POST or SOAP envelope. Through the site collection, every class marked [Collection("site")]
 * shares one started site, and xUnit runs those classes one at a time. Each Client keeps its own
 * cookie container, so a login made through it applies only to that client's later calls.
 */
using System.Diagnostics;
using System.Net;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Inet.Tests;

/// <summary>Starts the site and its stand-ins (scripts/start.sh) on test ports with a fresh data folder, and stops them afterwards.</summary>
public class SiteFixture : IDisposable
{
    /// <summary>
    /// Found once by walking up from the test binaries to the first folder that holds
    /// scripts/start.sh.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The driver and LNS ports derive from the web port: with the default 18080 they are 17080 and
    /// 16080.
    /// </summary>
    public readonly int Port, SqlPort, DriverPort, LnsPort;
    /// <summary>
    /// A unique folder for each fixture instance; the scripts get it as INET_DATA, and Dispose
    /// deletes it.
    /// </summary>
    readonly string data = Path.Combine(Path.GetTempPath(), "inet-test-" + Guid.NewGuid().ToString("N"));
    public string Url => $"http://127.0.0.1:{Port}/";

    /// <summary>
    /// The SQL port 11433 differs from the 1433 that the Quest fixture requires to be free.
    /// </summary>
    public SiteFixture() : this(18080, 11433) { }

    protected SiteFixture(int port, int sqlPort)
    {
        Port = port;
        SqlPort = sqlPort;
        DriverPort = port - 1000;
        LnsPort = port - 2000;
        // Stopping first clears a site left running with the same settings; start.sh must then
        // exit 0, or the fixture throws.
        Run("scripts/stop.sh");
        if (Run("scripts/start.sh") != 0) throw new InvalidOperationException("the site did not start");
    }

    public void Dispose()
    {
        Run("scripts/stop.sh");
        Directory.Delete(data, true);
    }

    public int Run(string script)
    {
        // Runs the script with bash from the repository root, so relative paths inside it resolve
        // there.
        var psi = new ProcessStartInfo("bash", Path.Combine(Root, script)) { WorkingDirectory = Root };
        psi.Environment["INET_PORT"] = Port.ToString();
        psi.Environment["INET_SQL_PORT"] = SqlPort.ToString();
        psi.Environment["INET_DRIVER_PORT"] = DriverPort.ToString();
        psi.Environment["INET_LNS_PORT"] = LnsPort.ToString();
        psi.Environment["INET_DATA"] = data;
        using var p = Process.Start(psi);
        p.WaitForExit();
        // The exit code is the only result, since the script's output is not captured.
        return p.ExitCode;
    }

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "scripts", "start.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>Runs a batch on the site's SQL Server stand-in; returns the first column of the first row, if any.</summary>
    public object Sql(string database, string sql, params (string, object)[] args) => Sql(SqlPort, database, sql, args);

    public static object Sql(int sqlPort, string database, string sql, params (string, object)[] args)
    {
        // A new unpooled connection for each call keeps each batch independent of earlier ones.
        using var conn = new SqlConnection($"Data Source=127.0.0.1,{sqlPort};Initial Catalog={database};User ID=test;Password=test;Encrypt=false;Pooling=false");
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        // ExecuteScalar gives null when no row comes back and DBNull for a null value; parameters
        // are added by name with their types inferred from the values.
        return cmd.ExecuteScalar();
    }

    /// <summary>A browser-like client with its own session cookie.</summary>
    public Client NewClient() => new Client(Url);

    /// <summary>A client logged in as the administrator of a fresh install.</summary>
    public async Task<Client> Admin()
    {
        var c = NewClient();
        // An ID element in the reply shows that the admin login worked; the session cookie it sets
        // is what later calls from this client carry.
        Assert.Contains("<ID>", await c.Call("wsWebUsers", "getUserInfo", ("userName", "admin"), ("password", "admin")));
        return c;
    }
}

public sealed class Client
{
    readonly HttpClient http;
    /// <summary>
    /// BaseAddress lets every method pass relative paths such as wsSchedules.asmx, and each request
    /// may take up to 100 seconds.
    /// </summary>
    public Client(string url) => http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(100) };

    public async Task<(HttpStatusCode, string)> Get(string path)
    {
        // Returns the status and body without asserting, so callers can check error statuses
        // themselves.
        var r = await http.GetAsync(path);
        return (r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    public async Task<string> Post(string path, IEnumerable<KeyValuePair<string, string>> form)
    {
        var r = await http.PostAsync(path, new FormUrlEncodedContent(form));
        return await r.Content.ReadAsStringAsync();
    }

    /// <summary>Calls a web method over HTTP POST and returns the string it answers.</summary>
    public async Task<string> Call(string service, string method, params (string, object)[] args)
    {
        // Values are converted with the invariant culture, so numbers and dates do not follow the
        // machine's locale; null becomes an empty string.
        var form = new FormUrlEncodedContent(args.Select(a => new KeyValuePair<string, string>(a.Item1, Convert.ToString(a.Item2, System.Globalization.CultureInfo.InvariantCulture))));
        var r = await http.PostAsync($"{service}.asmx/{method}", form);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        // Returns the root element's text, so a string element holding True gives True; an empty
        // body gives an empty string.
        return body.Length == 0 ? "" : XDocument.Parse(body).Root.Value;
    }

    /// <summary>Calls a web method over SOAP (for parameters that HTTP POST cannot carry, such as XML documents).</summary>
    public async Task<string> Soap(string service, string ns, string method, XElement parameters)
    {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", parameters));
        var content = new StringContent(envelope.ToString(), System.Text.Encoding.UTF8, "text/xml");
        // SOAPAction is the namespace directly followed by the method name, in quotes.
        content.Headers.Add("SOAPAction", $"\"{ns}{method}\"");
        var r = await http.PostAsync($"{service}.asmx", content);
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        // Finds the MethodResult element by local name at any depth; if it is missing the result
        // is empty, if it has children its first child is returned as XML, and otherwise its text.
        var result = XDocument.Parse(body).Descendants().FirstOrDefault(e => e.Name.LocalName == method + "Result");
        return result == null ? "" : result.HasElements ? result.Elements().First().ToString() : result.Value;
    }
}

/// <summary>
/// Every class that joins this collection shares one SiteFixture, created before the first of them
/// runs and disposed after the last.
/// </summary>
[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
