using System.Xml;
using System.Xml.Linq;

namespace TextObserver.Core;

/// <summary>Loads an XML file with DTDs ignored, so no external entity is ever resolved.</summary>
public static class SafeXml
{
    public static XDocument Load(string path)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return XDocument.Load(reader);
    }
}
