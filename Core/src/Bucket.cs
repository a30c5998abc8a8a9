/*
 * Holds a named basket of items, each a product node with its option nodes. Add, TotalValue and
 * ToXml lock the item list. ToXml writes a Bucket element with one Item element per product and,
 * inside it, an Option element per option.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Core
{
	/// <summary>
	/// A basket: what the page's orderables put in it, sent with every request as XML.
	/// </summary>
	public interface IBucket
	{
		string ID { get; }
		string Name { get; }
		List<Bucket.Item> Items { get; }
		int Count();
		double TotalValue();
		string ToXml();
	}

	public class Bucket : IBucket
	{
		/// <summary>
		/// One product added, with the options ticked for it.
		/// </summary>
		public class Item
		{
			public INode Node;
			public List<INode> Options = new List<INode>();

			public double Value()
			{
				// A 4.50 product with a 1.00 option and a non-Purchaseable option gives 5.50,
				// since nodes that are not Purchaseable count 0.
				return Options.Concat(new[] { Node }).Sum(n => n is Core.Node.Orderable.Purchaseable ? ((Core.Node.Orderable.Purchaseable)n).Price : 0);
			}
		}

		public string ID { get; private set; }
		public string Name { get; private set; }
		public List<Item> Items { get; private set; } = new List<Item>();

		public Bucket(string name, string id)
		{
			Name = name;
			ID = id;
		}

		public void Add(INode orderable, IEnumerable<INode> options)
		{
			lock (Items)
				Items.Add(new Item { Node = orderable, Options = options.ToList() });
		}

		public int Count()
		{
			return Items.Count;
		}

		public double TotalValue()
		{
			lock (Items)
				return Items.Sum(item => item.Value());
		}

		public string ToXml()
		{
			lock (Items)
				return new XElement("Bucket", new XAttribute("ID", ID), new XAttribute("Name", Name ?? string.Empty),
					Items.Select(item => new XElement("Item", Attributes(item.Node), item.Options.Select(option => new XElement("Option", Attributes(option)))))).ToString(SaveOptions.DisableFormatting);
		}

		static object[] Attributes(INode node)
		{
			var price = node is Node.Orderable.Purchaseable ? ((Node.Orderable.Purchaseable)node).Price : 0;
			// Prices are written with two decimals and a dot, whatever the device's culture, so
			// 4.5 becomes "4.50"; a null name becomes an empty attribute.
			return new object[] { new XAttribute("NodeID", node.ID), new XAttribute("Name", node.Name ?? string.Empty), new XAttribute("Price", price.ToString("0.00", CultureInfo.InvariantCulture)) };
		}
	}
}
