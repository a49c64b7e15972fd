using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;

namespace RalvaNo.Core.Api;

/// XML element node used by the API; this type only owns document shape.
public sealed record ApiNode(string Name, List<(string, string)> Attrs, List<ApiNode> Children)
{
    public ApiNode(string name) : this(name, [], [])
    {
    }

    /// <summary>
    /// Returns this node so that calls can be chained; attributes are written in the order they
    /// were added.
    /// </summary>
    public ApiNode Attr(string name, string value)
    {
        Attrs.Add((name, value));
        return this;
    }

    public ApiNode Add(ApiNode child)
    {
        Children.Add(child);
        return this;
    }

    public void WriteTo(XmlWriter w)
    {
        w.WriteStartElement(Name);
        foreach ((string name, string value) in Attrs)
        {
            // Free text must remain valid XML even when it holds forbidden
            // control characters.
            w.WriteAttributeString(name, XmlChars(value));
        }

        foreach (ApiNode child in Children)
        {
            child.WriteTo(w);
        }

        w.WriteEndElement();
    }

    /// Drops only characters illegal in XML 1.0. Legal markup and surrogate
    /// pairs keep their normal spelling; input order is preserved.
    public static string XmlChars(string s)
    {
        StringBuilder? output = null;
        for (int index = 0; index < s.Length; index++)
        {
            char c = s[index];
            if (char.IsHighSurrogate(c) && index + 1 < s.Length && char.IsLowSurrogate(s[index + 1]))
            {
                output?.Append(c).Append(s[index + 1]);
                // The low half was just checked, so it is consumed here; a lone surrogate of
                // either kind falls through and is dropped as illegal.
                index++;
                continue;
            }

            bool allowed = c == '\u0009' || c == '\u000A' || c == '\u000D' ||
                           c >= '\u0020' && c <= '\uD7FF' ||
                           c >= '\uE000' && c <= '\uFFFD';
            // Once the builder exists, legal characters are copied and illegal ones are skipped,
            // which preserves the input order.
            if (allowed && output is not null)
            {
                output.Append(c);
            }
            else if (!allowed && output is null)
            {
                // Allocation is deferred until the first illegal character: everything before it
                // is copied once, and a string with nothing to drop is returned as the same
                // instance.
                output = new StringBuilder(s.Length).Append(s, 0, index);
            }
        }

        return output?.ToString() ?? s;
    }

    public static XmlWriterSettings WriterSettings()
    {
        // No XML declaration is written, and lines are indented and CRLF-terminated.
        return new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true, NewLineChars = "\r\n" };
    }
}
