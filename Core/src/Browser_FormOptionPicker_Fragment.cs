/*
 * Shows a titled spinner of the node's children, ordered by SortOrder then Name. It preselects the
 * child whose ID is the node's form value and writes the picked child's ID to FormValues on each
 * selection.
 */
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// An option form control: one of the node's children, picked from a list; the form value is
	/// the picked child's ID.
	/// </summary>
	public class Browser_FormOptionPicker_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;

		public static Browser_FormOptionPicker_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_FormOptionPicker_Fragment { node = _node, tagName = _tagName };
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();
			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormListBox_Fragment_Cell, container, false);
			fragmentView.FindViewById<TextView>(Resource.Id.textTitle).Text = node.Name;

			// One list feeds the adapter, the preselection lookup and the selection handler, so
			// spinner positions and option indexes match.
			var options = app.NodeStore.Children(node.ID).OrderBy(n => n.SortOrder).ThenBy(n => n.Name).ToList();
			var spinner = fragmentView.FindViewById<Spinner>(Resource.Id.spinnerFormListBox);
			spinner.Adapter = new SpinnerAdapter<string>(options.Select(n => n.Name).ToList(), activity, Resource.Layout.Custom_Spinner_Row);
			// -1 when no value is stored or no child has the stored ID; a stored ID that matches
			// the third option gives 2.
			int selected = app.FormValues.ContainsKey(node.ID) ? options.FindIndex(n => n.ID == app.FormValues[node.ID]) : -1;
			// Index 0 needs no call, since a new spinner starts on its first item.
			if (selected > 0)
				spinner.SetSelection(selected);
			spinner.ItemSelected += (sender, e) => app.FormValues[node.ID] = options[e.Position].ID;

			CheckPinning();
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}
	}
}
