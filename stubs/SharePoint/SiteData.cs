// Stand-in for SPWeb.GetSiteData (Microsoft.SharePoint): the cross-list query over the in-memory
// site collection. It selects the lists (by ServerTemplate or <List ID=.../>) in the webs of the
// query's scope, keeps the items that the CAML <Where> accepts, orders them by <OrderBy>, honours
// RowLimit, and returns string columns ListId, WebId, ID and one per ViewFields FieldRef, with
// values as SharePoint gives them (a field of Type='User' holding several users comes back empty).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public sealed partial class SPWeb
    {
        public DataTable GetSiteData(SPSiteDataQuery query)
        {
            XElement lists = XElement.Parse(query.Lists ?? "<Lists/>");
            XElement fields = XElement.Parse("<ViewFields>" + query.ViewFields + "</ViewFields>");
            XElement caml = XElement.Parse("<Query>" + query.Query + "</Query>");
            string scope = query.Webs == null ? "" : (string)XElement.Parse(query.Webs).Attribute("Scope");

            IEnumerable<SPWeb> webs = scope == "SiteCollection" ? Site.AllWebs : scope == "Recursive" ? Descendants() : new[] { this };
            List<Guid> listIds = lists.Elements("List").Select(l => new Guid((string)l.Attribute("ID"))).ToList();
            string template = (string)lists.Attribute("ServerTemplate");
            List<SPList> selected = webs.SelectMany(w => w.Lists)
                .Where(l => listIds.Count > 0 ? listIds.Contains(l.ID) : l.Template.ToString() == template).ToList();
            int maxLists;
            // Without a MaxListLimit attribute the stub sets no limit, unlike SharePoint, whose
            // default is 1000 lists.
            if (int.TryParse((string)lists.Attribute("MaxListLimit"), out maxLists) && maxLists > 0 && selected.Count > maxLists)
                throw new InvalidOperationException("The query cannot be completed because the number of lists in the query exceeded the allowable limit.");

            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            table.Columns.Add("ID");
            Dictionary<string, string> types = new Dictionary<string, string>();
            foreach (XElement f in fields.Elements("FieldRef"))
            {
                string name = (string)f.Attribute("Name");
                if (!table.Columns.Contains(name)) table.Columns.Add(name);
                types[name] = (string)f.Attribute("Type");
            }

            XElement where = caml.Element("Where");
            List<Tuple<SPList, SPListItem>> rows = selected.SelectMany(l => l.Items.Select(i => Tuple.Create(l, i)))
                .Where(r => where == null || where.Elements().All(e => Matches(e, r.Item2.Values))).ToList();
            XElement orderBy = caml.Element("OrderBy");
            if (orderBy != null)
                rows.Sort((a, b) =>
                {
                    foreach (XElement f in orderBy.Elements("FieldRef"))
                    {
                        string name = (string)f.Attribute("Name");
                        int c = Compare(Value(a.Item2.Values, name), Value(b.Item2.Values, name), null);
                        if (c != 0) return string.Equals((string)f.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase) ? -c : c;
                    }
                    return 0;
                });
            if (query.RowLimit > 0 && rows.Count > query.RowLimit)
                rows = rows.Take((int)query.RowLimit).ToList();

            foreach (Tuple<SPList, SPListItem> r in rows)
            {
                DataRow row = table.NewRow();
                row["ListId"] = "{" + r.Item1.ID.ToString().ToUpperInvariant() + "}";
                row["WebId"] = "{" + r.Item1.ParentWeb.ID.ToString().ToUpperInvariant() + "}";
                foreach (DataColumn col in table.Columns)
                {
                    if (col.Ordinal < 2) continue;
                    string v = Value(r.Item2.Values, col.ColumnName);
                    string type;
                    if (types.TryGetValue(col.ColumnName, out type) && type == "User" && Texts(v).Count > 1) v = "";
                    row[col] = v;
                }
                table.Rows.Add(row);
            }
            return table;
        }

        IEnumerable<SPWeb> Descendants()
        {
            return new[] { this }.Concat(Webs.SelectMany(w => w.Descendants()));
        }

        static string Value(Dictionary<string, string> item, string field)
        {
            string v;
            return item.TryGetValue(field, out v) ? v : "";
        }

        /// <summary>The texts a value shows: "1;#A;#2;#B" and ";#A;#B;#" give A and B.</summary>
        static List<string> Texts(string value)
        {
            if (!value.Contains(";#")) return new List<string> { value };
            string[] parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            if (value.StartsWith(";#")) return parts.Where(p => p.Length > 0).ToList();
            return parts.Where((p, i) => i % 2 == 1).ToList();
        }

        static bool Matches(XElement op, Dictionary<string, string> item)
        {
            switch (op.Name.LocalName)
            {
                case "And": return op.Elements().All(e => Matches(e, item));
                case "Or": return op.Elements().Any(e => Matches(e, item));
            }
            string value = Value(item, (string)op.Element("FieldRef").Attribute("Name"));
            switch (op.Name.LocalName)
            {
                case "IsNull": return value.Length == 0;
                case "IsNotNull": return value.Length > 0;
            }
            XElement v = op.Element("Value");
            string type = (string)v.Attribute("Type");
            string wanted = v.Value;
            List<string> texts = Texts(value);
            switch (op.Name.LocalName)
            {
                case "Eq": return value.Length > 0 && texts.Any(t => Compare(t, wanted, type) == 0);
                case "Neq": return !texts.Any(t => Compare(t, wanted, type) == 0);
                case "Lt": return value.Length > 0 && texts.Any(t => Compare(t, wanted, type) < 0);
                case "Gt": return value.Length > 0 && texts.Any(t => Compare(t, wanted, type) > 0);
                case "Leq": return value.Length > 0 && texts.Any(t => Compare(t, wanted, type) <= 0);
                case "Geq": return value.Length > 0 && texts.Any(t => Compare(t, wanted, type) >= 0);
                case "Contains": return texts.Any(t => t.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0);
                case "BeginsWith": return texts.Any(t => t.StartsWith(wanted, StringComparison.OrdinalIgnoreCase));
            }
            // Operators other than these, such as In or Membership, throw here, unlike SharePoint,
            // which supports them.
            throw new NotSupportedException("CAML operator " + op.Name.LocalName);
        }

        /// <summary>Numbers and dates by value, everything else as text without case.</summary>
        static int Compare(string a, string b, string type)
        {
            double x, y;
            DateTime d, e;
            if (type != "Text" && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            if (type != "Text" && DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out e))
                return d.CompareTo(e);
            return string.Compare(string.Join(", ", Texts(a)), string.Join(", ", Texts(b)), StringComparison.OrdinalIgnoreCase);
        }
    }
}
