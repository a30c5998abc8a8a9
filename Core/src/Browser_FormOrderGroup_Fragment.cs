/*
 * Builds a section header with the node's name and one checkbox row per child, ordered by
 * SortOrder then Name. The ticked IDs are read from the node's comma separated form value. Every
 * tick change rewrites that value from the shared ticked list.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// An order group form control: the node's children, each ticked or not; the form value is the
	/// ticked children's IDs, comma separated.
	/// </summary>
	public class Browser_FormOrderGroup_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;

		public static Browser_FormOrderGroup_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_FormOrderGroup_Fragment { node = _node, tagName = _tagName };
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();
			fragmentView = inflater.Inflate(Resource.Layout.browser_orderable_option, container, false);
			var layoutOptions = fragmentView.FindViewById<LinearLayout>(Resource.Id.layoutBrowserOrderableOption);

			var header = inflater.Inflate(Resource.Layout.browser_sectionheader_1, null);
			header.FindViewById<TextView>(Resource.Id.txtSectionName).Text = node.Name;
			layoutOptions.AddView(header);

			// With no stored value the list starts empty; a stored "a,b" ticks the children with
			// IDs a and b.
			var ticked = new List<string>(app.FormValues.ContainsKey(node.ID) ? app.FormValues[node.ID].Split(',') : new string[0]);
			foreach (var child in app.NodeStore.Children(node.ID).OrderBy(n => n.SortOrder).ThenBy(n => n.Name))
			{
				var row = inflater.Inflate(Resource.Layout.browser_orderable_checkboxoption_1, null);
				row.FindViewById<TextView>(Resource.Id.txtCheckName).Text = child.Name;
				var check = row.FindViewById<CheckBox>(Resource.Id.chkOption);
				// This is set before the handler is attached, so restoring the ticks writes
				// nothing back.
				check.Checked = ticked.Contains(child.ID);
				check.CheckedChange += (sender, e) =>
					{
						// Removing first keeps each ID at most once, and a new tick is appended,
						// so the value follows tick order: from "a,b", unticking then ticking a
						// gives "b,a".
						ticked.Remove(child.ID);
						if (e.IsChecked)
							ticked.Add(child.ID);
						app.FormValues[node.ID] = string.Join(",", ticked);
					};
				layoutOptions.AddView(row);
			}

			CheckPinning();
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}
	}
}
