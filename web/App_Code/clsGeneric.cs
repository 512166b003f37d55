using System;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Conversions between the two XML models, and string helpers, shared by the web services.
/// </summary>
public static class clsGeneric
{
    public static XmlDocument ToXmlDocument(XDocument who)
    {
        XmlDocument doc = new XmlDocument();
        using (XmlReader reader = who.CreateReader())
            doc.Load(reader);
        return doc;
    }

    /// <summary>
    /// Positions the reader on the root element before XDocument loads from it.
    /// </summary>
    public static XDocument ToXDocument(XmlDocument who)
    {
        using (XmlNodeReader reader = new XmlNodeReader(who))
        {
            reader.MoveToContent();
            return XDocument.Load(reader);
        }
    }

    /// <summary>
    /// value must not be null. A negative maxLength makes Substring throw whenever value is
    /// non-empty.
    /// </summary>
    public static string TruncateString(string value, int maxLength)
    {
        return value.Length > maxLength ? value.Substring(0, maxLength) : value;
    }
}
