/*
 * Adds the page's product to a basket when its button is pressed. The cell builds its button view.
 * A click finds or makes the bucket that the page root's Bucket tags name, and gathers the ticked
 * option nodes by walking each option cell's view tree. It then adds the product with those
 * options and refreshes and shows the list's bucket bar through the fragment tagged "list".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// The add-to-basket button of a product page: puts the page's product, with the options
	/// ticked in the page's option cells, into the bucket the page names.
	/// </summary>
	public class Browser_AddToBucketButton_Fragment : Browser_Base_Fragment
	{
		public CoreApplication app;
		Button btnAddToBucket;

		public static Browser_AddToBucketButton_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_AddToBucketButton_Fragment { node = _node, tagName = _tagName };
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			// Runs before the null check, because a re-created cell has no node until the bundle
			// gives one back.
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();
			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormButton_Fragment_Cell, container, false);
			btnAddToBucket = fragmentView.FindViewById<Button>(Resource.Id.btnFormControlButton);
			btnAddToBucket.Text = app.Localisation.GetStringWithKey("AddToBasket");
			btnAddToBucket.Click += btnAddToBucket_Click;
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}

		void btnAddToBucket_Click(object sender, EventArgs e)
		{
			var root = activity.nodeRoot;
			// Buckets are matched by ID, so a second add from the same page reuses the bucket made
			// by the first.
			var bucket = app.Buckets.FirstOrDefault(b => b.ID == root.Tags["Bucket.ID"]);
			if (bucket == null)
			{
				bucket = new Bucket(root.Tags["Bucket.Name"], root.Tags["Bucket.ID"]);
				app.Buckets.Add(bucket);
			}
			var list = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag("list");
			var options = list.listChildNodeDataViews.OfType<Browser_OrderableOption_Fragment>().SelectMany(option => TickedOptions(option.fragmentView)).ToList();
			bucket.Add(node, options);
			list.RefreshBucketBar();
			list.ShowBucketBar();
		}

		/// <summary>
		/// The option nodes whose check boxes under the view are ticked.
		/// </summary>
		static IEnumerable<INode> TickedOptions(View view)
		{
			// A view tagged with a ChkOptionItemTag yields its option node when ticked. The walk
			// then descends into the children in view order.
			var wrapper = view.Tag as Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>;
			if (wrapper != null && wrapper.Value.isChecked)
				yield return wrapper.Value.node;
			var group = view as ViewGroup;
			for (int i = 0; group != null && i < group.ChildCount; i++)
			{
				foreach (var option in TickedOptions(group.GetChildAt(i)))
					yield return option;
			}
		}
	}
}
