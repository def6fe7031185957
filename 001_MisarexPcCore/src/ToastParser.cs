/*
 * Reads notification toast XML into a title, body lines and an attribution. Every element is
 * visited in document order and compared only by local name, so namespace prefixes do not matter.
 * Blank or malformed XML gives empty content rather than an exception.
 */
using System.Xml.Linq;

namespace Misarex.Pc.Core;

/// <summary>토스트 XML 을 제목·본문 줄·출처로 푼 것.</summary>
public sealed class ToastContent
{
    public string Title { get; set; } = "";
    public List<string> Parts { get; } = new();
    public string Attribution { get; set; } = "";
}

/// <summary>
/// 알림 토스트 XML 을 푼다. 로컬 이름(local-name)으로만 비교한다.
/// </summary>
public static class ToastParser
{
    public static ToastContent Parse(string xml)
    {
        var c = new ToastContent();
        if (string.IsNullOrWhiteSpace(xml)) return c;

        XDocument doc;
        // A parse failure returns the empty content instead of throwing.
        try { doc = XDocument.Parse(xml); } catch { return c; }

        var texts = new List<string>();
        foreach (var el in doc.Descendants())
        {
            var name = el.Name.LocalName;
            if (name == "text")
            {
                var placement = Attr(el, "placement");
                var value = (el.Value ?? "").Trim();
                if (placement == "attribution")
                {
                    // The first attribution wins, whether it comes from an attribution text or a
                    // header title earlier in the document; later ones are ignored.
                    if (c.Attribution.Length == 0) c.Attribution = value;
                }
                else if (value.Length > 0) texts.Add(value);
            }
            else if (name == "header")
            {
                // 앱 이름이 header@title 로 들어오는 경우.
                var hdr = Attr(el, "title");
                if (c.Attribution.Length == 0 && !string.IsNullOrWhiteSpace(hdr)) c.Attribution = hdr.Trim();
            }
        }
        if (texts.Count > 0)
        {
            // The first non-empty text becomes the title and the rest become parts in order: texts
            // "A", "B", "C" give title "A" with parts "B" and "C".
            c.Title = texts[0];
            for (var i = 1; i < texts.Count; i++) c.Parts.Add(texts[i]);
        }
        return c;
    }

    private static string Attr(XElement el, string local)
    {
        // Attributes also match by local name, and the first match is returned.
        foreach (var a in el.Attributes())
            if (a.Name.LocalName == local) return a.Value ?? "";
        return "";
    }
}
