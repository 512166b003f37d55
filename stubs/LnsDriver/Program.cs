// Stand-in for the LonWorks LNS driver service (no LonWorks network or LNS server can be had here): a device stand-in.
// It answers the SOAP 1.1 (basicHttpBinding) operations of LnsDriverService.IWcfService that the site calls,
// GetValue and SetValue, from an in-memory table of network variables: a value set is the value read back.
// Usage: LnsDriver --url http://127.0.0.1:8733/LnsDriver/
using System.Net;
using System.Text;
using System.Xml.Linq;

var url = args[Array.IndexOf(args, "--url") + 1];
var variables = new Dictionary<string, string>();
XNamespace tempuri = "http://tempuri.org/", soap = "http://schemas.xmlsoap.org/soap/envelope/";
var listener = new HttpListener();
listener.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
listener.Start();
Console.WriteLine("LNS driver stand-in on " + url);
while (true)
{
    var context = listener.GetContext();
    string answer;
    int status = 200;
    try
    {
        using var reader = new StreamReader(context.Request.InputStream);
        var call = XDocument.Parse(reader.ReadToEnd()).Root.Element(soap + "Body").Elements().First();
        string Arg(string name) => (string)call.Element(tempuri + name);
        string key = Arg("functionNumber") + "~" + Arg("address");
        lock (variables)
            switch (call.Name.LocalName)
            {
                case "SetValue":
                    variables[key] = Arg("overrideValue");
                    answer = variables[key];
                    break;
                case "GetValue":
                    answer = variables.TryGetValue(key, out var value) ? value : "Error: no network variable " + key;
                    break;
                default:
                    throw new NotSupportedException("the stand-in does not answer " + call.Name.LocalName);
            }
        answer = new XElement(soap + "Envelope", new XElement(soap + "Body",
            new XElement(tempuri + (call.Name.LocalName + "Response"), new XElement(tempuri + (call.Name.LocalName + "Result"), answer)))).ToString(SaveOptions.DisableFormatting);
    }
    catch (Exception ex)
    {
        status = 500;
        answer = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(soap + "Fault",
            new XElement("faultcode", "s:Client"), new XElement("faultstring", ex.Message)))).ToString(SaveOptions.DisableFormatting);
    }
    var bytes = Encoding.UTF8.GetBytes(answer);
    context.Response.StatusCode = status;
    context.Response.ContentType = "text/xml; charset=utf-8";
    context.Response.OutputStream.Write(bytes);
    context.Response.Close();
}
