using System.Collections.Generic;
using System.Linq;
using Openlab.Utils.Html;
namespace HouseClient
{
    /// <summary>
    /// One named field of a form and the value it will post.
    /// </summary>
    public class TextField
    {
        public string Name { get; set; }

        /// <summary>
        /// The field's element; null for a value added by SetValue.
        /// </summary>
        public HtmlElement Ele { get; set; }

        public string FieldValue { get; set; }

        /// <summary>
        /// For check boxes and radios: only a checked one posts its value.
        /// </summary>
        public bool Checked { get; set; }

        internal bool IsCheckable
        {
            get
            {
                string type = Ele == null ? string.Empty : Ele.GetAttributeString("type").ToLowerInvariant();
                return type == "checkbox" || type == "radio";
            }
        }
    }

    /// <summary>
    /// One HTML form and the values it will post.
    /// </summary>
    public class HousePostWebPage
    {
        readonly List<TextField> fields = new List<TextField>();

        public HtmlElement Form { get; private set; }

        /// <summary>
        /// The first form in html, with its named input, select and textarea fields at their
        /// current values.
        /// </summary>
        public static HousePostWebPage Create(string html)
        {
            var page = new HousePostWebPage();
            page.Form = HtmlDocument.Create(html).GetElementsByTagName("form").FirstOrDefault();
            foreach (var ele in page.Form.GetElementsByTagName("input"))
            {
                page.Add(ele, ele.GetAttributeString("value"));
            }
            foreach (var ele in page.Form.GetElementsByTagName("select"))
            {
                var options = ele.GetElementsByTagName("option");
                var selected = options.FirstOrDefault(o => o.HasAttribute("selected")) ?? options.FirstOrDefault();
                page.Add(ele, selected == null ? string.Empty : OptionValue(selected));
            }
            foreach (var ele in page.Form.GetElementsByTagName("textarea"))
            {
                page.Add(ele, ele.Text);
            }
            return page;
        }

        /// <summary>
        /// The HTML of the index-th form of the page (counted from 0), or empty when it has fewer.
        /// </summary>
        public static string GetFormHtmlByIndex(string html, int index)
        {
            var forms = HtmlDocument.Create(html).GetElementsByTagName("form");
            return index < forms.Count ? forms[index].OuterHtml : string.Empty;
        }

        static string OptionValue(HtmlElement option)
        {
            return option.HasAttribute("value") ? option.GetAttributeString("value") : option.Text.Trim();
        }

        void Add(HtmlElement ele, string value)
        {
            string name = ele.GetAttributeString("name");
            if (!string.IsNullOrEmpty(name))
            {
                var field = new TextField { Name = name, Ele = ele, FieldValue = value };
                field.Checked = field.IsCheckable && ele.HasAttribute("checked");
                if (field.IsCheckable && !ele.HasAttribute("value"))
                {
                    // A check box or radio with no value posts "on", as browsers send it.
                    field.FieldValue = "on";
                }
                fields.Add(field);
            }
        }

        /// <summary>
        /// The name and value pairs the form posts: unchecked boxes and radios post nothing.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetPostValues()
        {
            return fields.Where(f => !f.IsCheckable || f.Checked)
                .Select(f => new KeyValuePair<string, string>(f.Name, f.FieldValue ?? string.Empty));
        }

        public TextField GetFieldByName(string name)
        {
            return fields.FirstOrDefault(f => f.Name == name);
        }

        public TextField GetFieldByHtmlElement(HtmlElement ele)
        {
            return fields.FirstOrDefault(f => ele.Equals(f.Ele));
        }

        /// <summary>
        /// Sets the named field's value, adding the field when the form has none of that name.
        /// </summary>
        public void SetValue(string name, string value)
        {
            var field = GetFieldByName(name);
            if (field == null)
            {
                fields.Add(new TextField { Name = name, FieldValue = value });
            }
            else
            {
                field.FieldValue = value;
            }
        }

        public void Remove(string name)
        {
            fields.RemoveAll(f => f.Name == name);
        }

        public void SetFieldValue(HtmlElement field, string value)
        {
            GetFieldByHtmlElement(field).FieldValue = value;
        }

        /// <summary>
        /// Selects the option whose text is text. matchMode is read by its digits: a 1 in the ones
        /// place tries the exact text first, a 1 in the tens place then accepts a loose match
        /// (CrawlHelper.ContainsString), as district names are written in more than one way.
        /// With no matching option the select keeps its value.
        /// </summary>
        public void SetSelectByText(HtmlElement select, string text, int matchMode)
        {
            var options = select.GetElementsByTagName("option");
            HtmlElement option = null;
            if (matchMode % 10 == 1)
            {
                option = options.FirstOrDefault(o => o.Text.Trim() == text);
            }
            if (option == null && matchMode / 10 % 10 == 1)
            {
                option = options.FirstOrDefault(o => CrawlHelper.ContainsString(o.Text.Trim(), text));
            }
            if (option != null)
            {
                SetFieldValue(select, OptionValue(option));
            }
        }

        /// <summary>
        /// Checks, in the radio's group, the radio whose following text is text, and unchecks the
        /// others; with no radio of that text the group stays as it was.
        /// </summary>
        public void SelectRadioByNextText(HtmlElement radio, string text)
        {
            var group = fields.Where(f => f.IsCheckable && f.Name == radio.GetAttributeString("name")).ToList();
            var chosen = group.FirstOrDefault(f => f.Ele.NextText.Trim() == text);
            foreach (var f in group)
            {
                f.Checked = chosen == null ? f.Checked : f == chosen;
            }
        }
    }
}
