/*
 * Stand-in for the maker's Openlab.Utils.Html library, which no registry serves: only the members
 * that the house client calls, with the parsing handed on to HtmlAgilityPack.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
namespace Openlab.Utils.Html
{
    public class HtmlDocument
    {
        HtmlElement root;

        public static HtmlDocument Create(string html)
        {
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            return new HtmlDocument { root = new HtmlElement(doc.DocumentNode) };
        }

        public HtmlElement GetElementById(string id)
        {
            var node = root.Node.OwnerDocument.GetElementbyId(id);
            return node == null ? null : new HtmlElement(node);
        }

        public List<HtmlElement> GetElementsByTagName(string tag)
        {
            return root.GetElementsByTagName(tag);
        }
    }

    public class HtmlElement
    {
        internal readonly HtmlNode Node;

        internal HtmlElement(HtmlNode node)
        {
            Node = node;
        }

        public string Text
        {
            get { return HtmlEntity.DeEntitize(Node.InnerText); }
        }

        public string CssClass
        {
            get { return GetAttributeString("class"); }
        }

        public string OuterHtml
        {
            get { return Node.OuterHtml; }
        }

        /// <summary>
        /// Text of the node right after this element, such as the label written after a radio.
        /// </summary>
        public string NextText
        {
            get { return Node.NextSibling == null ? string.Empty : HtmlEntity.DeEntitize(Node.NextSibling.InnerText); }
        }

        public string GetAttributeString(string name)
        {
            return HtmlEntity.DeEntitize(Node.GetAttributeValue(name, string.Empty));
        }

        public bool HasAttribute(string name)
        {
            return Node.Attributes[name] != null;
        }

        public List<HtmlElement> GetElementsByTagName(string tag)
        {
            return Node.Descendants(tag.ToLowerInvariant()).Select(n => new HtmlElement(n)).ToList();
        }

        public override bool Equals(object obj)
        {
            return obj is HtmlElement e && e.Node == Node;
        }

        public override int GetHashCode()
        {
            return Node.GetHashCode();
        }
    }
}
