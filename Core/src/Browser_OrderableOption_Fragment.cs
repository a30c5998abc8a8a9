/*
 * Builds a checkbox list for an orderable option node: a header with the option's name and its
 * choice rule, then one row for each orderable child, showing its name and, for purchasable
 * children, a formatted price. GetOptionChoiceType turns the node's minimum and maximum choices
 * into one of four rules. That rule sets the starting ticks and steers every click handler. Each
 * checkbox carries a wrapped tag whose isChecked flag and msSinceMidnight time are the state the
 * handlers read. The two SetCheckBoxOptionItem helpers keep that tag in step with the widget. The
 * node and tagName are saved to the bundle so a recreated fragment can find its node again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using AlertDialog = Android.App.AlertDialog;
using Android.Support.V7.App;
using Android.Text;
using Java.Util;
using Newtonsoft.Json.Linq;
using static Core.Node;
using String = System.String;
using System.Globalization;

namespace Core
{
    public class Browser_OrderableOption_Fragment : Browser_Base_Fragment
    {
		public CoreApplication app;
        // A factory method used to construct instances
        public static Browser_OrderableOption_Fragment newInstance (INode _node, string _tagName){
            // Only fields are set here, not fragment arguments, so after the system recreates the
            // fragment node and tagName are null and OnCreateView restores them from the bundle.
            Browser_OrderableOption_Fragment fragment = new Browser_OrderableOption_Fragment();
            fragment.node = _node;
            fragment.tagName = _tagName;
			return fragment;
        }
		public override void OnAttach (Activity _activity)
		{
			base.OnAttach (_activity);
			// The cast throws if the fragment is attached to any other activity type; the
			// activity's Assets, body colour and activityPrice are read later when rows are built.
			activity = (ABS_Browser_Activity) _activity;
		}

		public override void OnSaveInstanceState (Bundle savedInstanceState)
		{
			// node must be set by now; the nodeJSON tag, when present, lets OnCreateView rebuild a
			// node the store no longer holds.
			savedInstanceState.PutString("nodeID", node.ID);
			savedInstanceState.PutString("tagName", tagName);
			if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
			{
				savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);			
			}
			base.OnSaveInstanceState (savedInstanceState);
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)this.Activity.Application;

			//If node variable is null (eg. when returning to a node from the backstack) - retrieve it from the nodestore via the ID held in the bundle.
			if (this.node == null) 
			{
				// Restoring tries the store by saved ID first and then parses the saved JSON; a
				// missing or unparsable JSON string is swallowed and leaves node null.
				this.node = app.NodeStore.NodeWithID (bundle.GetString ("nodeID"));
				if (this.node == null) {
					//If Node still cannot be found - such as after rotation - there are chances we can retrieve it from the NodeJSON value stored in the bundle.
					String nodeJSON = bundle.GetString ("nodeJSON");
					try {
						JObject nodeData = JObject.Parse(nodeJSON);
						this.node = NodeFactory.GetNode(nodeData);
					}
					catch { }
				}
			}
			//If the tagName variable is null - ie. the fragment has been recreated, get it from the bundle
			if (tagName == null) {
				tagName = bundle.GetString ("tagName");
			}
			// With no node the result of RemoveForMissingNode is returned in place of a view and
			// no rows are built.
			if (this.node == null)
				return RemoveForMissingNode ();


			fragmentView = inflater.Inflate(Resource.Layout.browser_orderable_option, container, false);
			LinearLayout layoutBrowserOrderableOption = fragmentView.FindViewById (Resource.Id.layoutBrowserOrderableOption) as LinearLayout;
			// The node is treated as an Orderable.Option; its MinimumChoices and MaximumChoices
			// decide the rule for the whole group.
			Node.Orderable.Option nodeOption = this.node as Node.Orderable.Option;
			// For example, min 1 and max 3 gives mand_min_to_max with the suffix " (1 to 3)".
			object[] choiceTypeAndText = GetOptionChoiceType (nodeOption.MinimumChoices, nodeOption.MaximumChoices);
			OrderableOptions.OptionChoiceType choiceType = (OrderableOptions.OptionChoiceType) choiceTypeAndText[0];
			string strChildSelectOptionText = choiceTypeAndText [1].ToString();
			OrderableOptions.ChkOptionGroupTag chkOptionGroupTag = new OrderableOptions.ChkOptionGroupTag ();
			chkOptionGroupTag.node = nodeOption;
			chkOptionGroupTag.choiceType = choiceType;
			chkOptionGroupTag.minChoices = nodeOption.MinimumChoices;
			chkOptionGroupTag.maxChoices = nodeOption.MaximumChoices;
			// The group tag lives on the container so each click handler can read the rule and
			// limits back from the view; it is wrapped because a view's Tag must be a Java object.
			layoutBrowserOrderableOption.Tag = new Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionGroupTag> (chkOptionGroupTag);

			LinearLayout layoutTitle = inflater.Inflate (Resource.Layout.browser_sectionheader_1, null) as LinearLayout;
			// The "header" tag keeps this row out of the list that click handlers build from
			// "checkboxrow" children.
			layoutTitle.Tag = "header";
			TextView txtSectionName = layoutTitle.FindViewById (Resource.Id.txtSectionName) as TextView;
			txtSectionName.Text = nodeOption.Name + " - " + strChildSelectOptionText;
				
			layoutBrowserOrderableOption.AddView (layoutTitle);

			try
			{
				// The tag value names an asset without its extension, so "Serif" loads
				// "Serif.ttf"; a missing asset or any other failure leaves the default typeface.
				if(nodeOption.Tags.ContainsKey("Style.Cell.FontName"))
				{
					string fontName = nodeOption.Tags ["Style.Cell.FontName"] + ".ttf";
					Typeface tf = Android.Graphics.Typeface.CreateFromAsset (activity.Assets, fontName);
					txtSectionName.SetTypeface (tf, TypefaceStyle.Normal);
				}
			}
			catch (Exception) { }

			// Only children that are Orderable become rows, ordered by SortOrder with Name
			// breaking ties; rowIndex below counts rows in this order.
			List<INode> nodeOptionItems = ((CoreApplication) (this.Activity.Application)).NodeStore.Children (nodeOption.ID).Where (node => node is Orderable).OrderBy (node => node.SortOrder).ThenBy (node => node.Name).ToList ();

			int rowIndex = 0;
			nodeOptionItems.ForEach (nodeOptionItem => {
				var nodeCastToOrderable = nodeOptionItem as Orderable;
				LinearLayout layoutCheckItem =  (inflater.Inflate(Resource.Layout.browser_orderable_checkboxoption_1, null)) as LinearLayout;

                BrowserViewHelper.CellStyle cellStyle = new BrowserViewHelper.CellStyle(nodeCastToOrderable);
                BrowserViewHelper.SetContainerStyles(activity, cellStyle , layoutCheckItem, nodeCastToOrderable.ID);

				// Click handlers pick out rows by this exact string, comparing each child's Tag as
				// text.
				layoutCheckItem.Tag = "checkboxrow";


				TextView txtCheckName = layoutCheckItem.FindViewById (Resource.Id.txtCheckName) as TextView;
				CheckBox chkOptionItem = layoutCheckItem.FindViewById (Resource.Id.chkOption) as CheckBox;

                // set text colour
                string strForeColor = string.Empty;

                // The cell's own foreground colour wins over the activity's body colour; with
                // neither set the text keeps the layout's colour.
                if (!string.IsNullOrEmpty(activity.styleBodyForegroundColor))
                {
                    strForeColor = activity.styleBodyForegroundColor;
                }

                if (!string.IsNullOrEmpty(cellStyle.strStyleCellForegroundColor))
                {
                    strForeColor = cellStyle.strStyleCellForegroundColor;
                }

                if (!string.IsNullOrEmpty(strForeColor))
                {
                    Android.Graphics.Color colorForeground = Utilities.GetColorFromHexString(strForeColor);
                    txtCheckName.SetTextColor(colorForeground);
                }
                // finish setting text colour
				txtCheckName.Text = nodeOptionItem.Name;

                // check for purchasability
                if (nodeOptionItem is Orderable.Purchaseable)
                {
                    Orderable.Purchaseable nodeCastToPurchaseable = nodeOptionItem as Orderable.Purchaseable;

                    // need to work out display price based on SuppressRelativePriceDisplay value
                    double price = nodeCastToPurchaseable.Price;

                    // With SuppressRelativePriceDisplay each option shows a full price, its own
                    // price plus activity.activityPrice, so 1.50 on a 5.00 product shows 6.50.
                    if (app.SuppressRelativePriceDisplay)
                    {
                        // we need to add the value of the containing product or transaction to each option
                        price = nodeCastToPurchaseable.Price + activity.activityPrice;
                    }


                    // The sign goes before the currency prefix, so -2.5 becomes "-", then the
                    // prefix, then "2.50".
                    string priceStringToDisplay = (price < 0 ? "-" : string.Empty);
                    if (price < 0)
                    {
                        price *= -1;
                    }

                    try
                    {
                        // N2 with the invariant culture gives two decimals and comma grouping, so
                        // 1234.5 shows as 1,234.50.
                        priceStringToDisplay += app.Localisation.GetStringWithKey("CurrencyPrefixSymbol") + price.ToString("N2", CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                        // If the localised prefix cannot be read, the unsigned amount is written
                        // in the current culture's default format with a fixed suffix.
                        priceStringToDisplay += price.ToString() + " GBP";
                    }

                    txtCheckName.Text = txtCheckName.Text + " (" + priceStringToDisplay + ")";
                }

				try
				{
					if(nodeOptionItem.Tags.ContainsKey("Style.Cell.FontName"))
					{
						string fontName = nodeOptionItem.Tags ["Style.Cell.FontName"] + ".ttf";
						Typeface tf = Android.Graphics.Typeface.CreateFromAsset (activity.Assets, fontName);
						txtCheckName.SetTypeface (tf, TypefaceStyle.Normal);
					}
				}
				catch (Exception) { }

				// Each checkbox gets its own tag object; its isChecked and msSinceMidnight are
				// filled in by the helper called in the switch below.
				var tagNodeCheckbox = new OrderableOptions.ChkOptionItemTag ();
				tagNodeCheckbox.node = nodeCastToOrderable;
					
				chkOptionItem.Tag = new Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>(tagNodeCheckbox);

				// Starting ticks: mand_one_only ticks row 0, opt_to_max ticks none, and the two
				// count rules tick the first MinimumChoices rows, so min 2 ticks rows 0 and 1.
				switch(choiceType)
				{
				case OrderableOptions.OptionChoiceType.mand_one_only:
					if (rowIndex == 0) {
						// set the first to true
						SetCheckBoxOptionItem_ToChecked(chkOptionItem);
					}
					else{
						SetCheckBoxOptionItem_ToUnchecked(chkOptionItem);
					}
					break;
				case OrderableOptions.OptionChoiceType.opt_to_max:
					// all off to start with
					SetCheckBoxOptionItem_ToUnchecked(chkOptionItem);
					break;
				case OrderableOptions.OptionChoiceType.mand_min_to_max:
					if (rowIndex < nodeOption.MinimumChoices) {
						// set the first to true
						SetCheckBoxOptionItem_ToChecked(chkOptionItem);
					}
					else{
						SetCheckBoxOptionItem_ToUnchecked(chkOptionItem);
					}
					break;
				case OrderableOptions.OptionChoiceType.mand_singlevalue:
					if (rowIndex < nodeOption.MinimumChoices) {
						// set the first to true
						SetCheckBoxOptionItem_ToChecked(chkOptionItem);
					}
					else{
						SetCheckBoxOptionItem_ToUnchecked(chkOptionItem);
					}
					break;
				default:
					break;
				}

				layoutBrowserOrderableOption.AddView (layoutCheckItem);

				// By the time Click runs the CheckBox has already toggled itself, so the handler
				// reads the state before the click from the tag's isChecked and then sets the
				// final state explicitly through the helpers.
				chkOptionItem.Click += delegate(object sender, EventArgs e) {
					CheckBox chkSender = (CheckBox)sender;
					OrderableOptions.ChkOptionItemTag tagNodeSender = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)chkSender.Tag).Value;
					OrderableOptions.ChkOptionGroupTag nodeOptionGroup = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionGroupTag>)layoutBrowserOrderableOption.Tag).Value;

					// find all of the rows
					List<LinearLayout> optionRowLayouts = new List<LinearLayout> ();
					// Rows are gathered fresh on each click; every child is cast to LinearLayout
					// and its Tag read as a string.
					for (int i = 0; i < layoutBrowserOrderableOption.ChildCount; i++) {
						LinearLayout layout = (LinearLayout) layoutBrowserOrderableOption.GetChildAt (i);
						if (layout.Tag.ToString () == "checkboxrow") {
							optionRowLayouts.Add (layout);
						}
					}
					// we have stripped out the header at this point


					int totalChecked = 0;
					// totalChecked counts ticks as the tags recorded them before this click; a row
					// whose checkbox or tag cannot be read is skipped.
					foreach (LinearLayout layoutOptionItem in optionRowLayouts) {
						try
						{
							CheckBox chkInnerOption = layoutOptionItem.FindViewById (Resource.Id.chkOption) as CheckBox;
							OrderableOptions.ChkOptionItemTag tagInnerOption = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)chkInnerOption.Tag).Value;
							if (tagInnerOption.isChecked) {
								totalChecked++;
							}
							Utilities.ConsoleLog (chkInnerOption.GetType ());
						}
						catch (Exception) {
						
						}
					}

					switch(nodeOptionGroup.choiceType )
					{
					case OrderableOptions.OptionChoiceType.mand_one_only:
						try { 
							// Every row is unticked and the sender ticked again, which leaves only
							// the clicked row ticked; clicking the row that is already ticked
							// keeps it ticked.
							foreach (LinearLayout layoutOptionItem in optionRowLayouts) {
								CheckBox chkInnerOption = layoutOptionItem.FindViewById (Resource.Id.chkOption) as CheckBox;
								SetCheckBoxOptionItem_ToUnchecked (chkInnerOption);
								SetCheckBoxOptionItem_ToChecked (chkSender);
							}
						} 
						catch (Exception)
						{

						}
						break;
					case OrderableOptions.OptionChoiceType.opt_to_max:
						// A maxChoices of 0 means no limit, so the click simply toggles; otherwise
						// with max 2 and two rows ticked, a third click gives 3 > 2 and that row
						// is set back to unticked.
						if (nodeOptionGroup.maxChoices == 0) {
							// there is no maximum
							if (tagNodeSender.isChecked) {
								SetCheckBoxOptionItem_ToUnchecked (chkSender);
							}else {
								SetCheckBoxOptionItem_ToChecked (chkSender);
							}
						} else{
							// there is a maximum
							if (!tagNodeSender.isChecked) {
								//currently no ticked, set it to ticked
								if (totalChecked + 1 <= nodeOptionGroup.maxChoices) {
									// we have some headroom left
									SetCheckBoxOptionItem_ToChecked (chkSender);
								} else{
									// we're against the maximum
									SetCheckBoxOptionItem_ToUnchecked (chkSender);
								}
							} else{
								// currently ticked, set it to unticked
								SetCheckBoxOptionItem_ToUnchecked (chkSender);
							}
						}
						break;
					// Ticking needs room under maxChoices, and unticking must leave at least
					// minChoices; with min 1, max 3 and one row ticked, clicking that row gives 0
					// < 1, so it stays ticked.
					case OrderableOptions.OptionChoiceType.mand_min_to_max:
						//currently not ticked, set it to ticked
						if (!tagNodeSender.isChecked) {
							// we've checked the check below to make sure we have some room left
							if (totalChecked + 1 <= nodeOptionGroup.maxChoices) {
								SetCheckBoxOptionItem_ToChecked (chkSender);
							} else {
								SetCheckBoxOptionItem_ToUnchecked (chkSender);
							}
						}else{
							// currently ticked, set it to unticked
							if (totalChecked - 1 >= nodeOptionGroup.minChoices) {
								SetCheckBoxOptionItem_ToUnchecked (chkSender);
							} else{
								SetCheckBoxOptionItem_ToChecked (chkSender);
							}
						}
						break;
					// Ticking a new row keeps the count fixed by unticking the row ticked longest
					// ago, judged by msSinceMidnight, before the sender is ticked.
					case OrderableOptions.OptionChoiceType.mand_singlevalue:
						//currently not ticked, set it to ticked
						if (!tagNodeSender.isChecked) {
							// get the current time in ms
							TimeSpan currentTimeSpan = DateTime.Now - DateTime.Today;
							// The search starts from the current time, so any row ticked earlier
							// today beats it.
							double earliestMsSinceMidnight = currentTimeSpan.TotalMilliseconds;

							// loop through and find the earliest time
							int lowestIndex = 0;
							// Both indexes count only ticked rows, so the second loop finds the
							// same row again; with A ticked at 100 ms and B at 200 ms, clicking C
							// unticks A and ticks C.
							int innerCheckedIndex = 0;
							foreach (LinearLayout layoutOptionItem in optionRowLayouts) {
								CheckBox chkInnerOption = layoutOptionItem.FindViewById (Resource.Id.chkOption) as CheckBox;
								OrderableOptions.ChkOptionItemTag tagInnerOption = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)chkInnerOption.Tag).Value;

								if (tagInnerOption.isChecked) {
									if (tagInnerOption.msSinceMidnight < earliestMsSinceMidnight) {
										earliestMsSinceMidnight = tagInnerOption.msSinceMidnight;
										lowestIndex = innerCheckedIndex;
									}
									innerCheckedIndex++;
								}
							}
							int checkedIndex = 0;
							foreach (LinearLayout layoutOptionItem in optionRowLayouts) {
								CheckBox chkInnerOption = layoutOptionItem.FindViewById (Resource.Id.chkOption) as CheckBox;
								OrderableOptions.ChkOptionItemTag tagInnerOption = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)chkInnerOption.Tag).Value;

								if (tagInnerOption.isChecked) {
									if (lowestIndex == checkedIndex) {
										SetCheckBoxOptionItem_ToUnchecked (chkInnerOption);
									}
									checkedIndex++;
								}
							}
						}
						// This also runs for a row that is already ticked, which keeps it ticked
						// and refreshes its time, so it becomes the last to be replaced.
						SetCheckBoxOptionItem_ToChecked(chkSender);
						break;
					default:
						break;
					}
				};
				rowIndex++;
				}
			);


            return fragmentView;
        }



        /// <summary>
        /// Sets the widget and its tag together; the milliseconds since local midnight are what
        /// mand_singlevalue uses to choose which tick to drop.
        /// </summary>
        private static void SetCheckBoxOptionItem_ToChecked (CheckBox _checkboxOrderableOption)
		{
			_checkboxOrderableOption.Checked = true;
			OrderableOptions.ChkOptionItemTag tagNode = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)_checkboxOrderableOption.Tag).Value;
			tagNode.isChecked = true;
			TimeSpan span = DateTime.Now - DateTime.Today;
			tagNode.msSinceMidnight = span.TotalMilliseconds;
		}

		/// <summary>
		/// This also stamps the time, though the replacement search only looks at ticked rows.
		/// </summary>
		private static void SetCheckBoxOptionItem_ToUnchecked (CheckBox _checkboxOrderableOption)
		{
			_checkboxOrderableOption.Checked = false;
			OrderableOptions.ChkOptionItemTag tagNode = ((Utilities.JavaLangObjectWrapper<OrderableOptions.ChkOptionItemTag>)_checkboxOrderableOption.Tag).Value;
			tagNode.isChecked = false;
			TimeSpan span = DateTime.Now - DateTime.Today;
			tagNode.msSinceMidnight = span.TotalMilliseconds;
		}


		/// <summary>
		/// Returns the rule at index 0 and the header suffix at index 1, and OnCreateView casts
		/// both back. Checks run in order: 1 and 1 is mand_one_only, 0 and 0 is opt_to_max with no
		/// limit, 0 and n is up to n, and a positive min below or equal to max gives the two
		/// mandatory rules.
		/// </summary>
		public static object[] GetOptionChoiceType(int _minChoices, int _maxChoices)
		{
			string strChildSelectOptionText = string.Empty;
			// Pairs that match no branch, such as min 3 with max 2, keep this default rule with an
			// empty suffix.
			OrderableOptions.OptionChoiceType choiceType = OrderableOptions.OptionChoiceType.mand_one_only;

			if (_minChoices == 1 && _maxChoices == 1) {
				strChildSelectOptionText = " (only one option)";
				choiceType = OrderableOptions.OptionChoiceType.mand_one_only;
			} else if (_minChoices == 0 && _maxChoices == 0) {
				strChildSelectOptionText = " (optional)";
				choiceType = OrderableOptions.OptionChoiceType.opt_to_max;
			} else if (_minChoices == 0) {
				strChildSelectOptionText = " (up to " + _maxChoices.ToString () + ")";
				choiceType = OrderableOptions.OptionChoiceType.opt_to_max;
			} else if (_minChoices > 0 && _minChoices < _maxChoices) {
				strChildSelectOptionText = " (" + _minChoices.ToString () + " to " + _maxChoices.ToString () + ")";
				choiceType = OrderableOptions.OptionChoiceType.mand_min_to_max;
			} else if (_minChoices > 0 && _minChoices == _maxChoices) {
				strChildSelectOptionText = " (you must select " + _minChoices + ")";
				choiceType = OrderableOptions.OptionChoiceType.mand_singlevalue;
			}
			return new object[] { choiceType, strChildSelectOptionText };
		}

		/// <summary>
		/// Does nothing, so the rows and their tick state stay as OnCreateView built them.
		/// </summary>
		public override void UpdateContent (INode _node)
		{
		}
		public override void OnActivityCreated (Bundle bundle)
		{
			base.OnActivityCreated (bundle);
		}
		public  override void OnDestroyView ()
		{
			base.OnDestroyView ();
		}

		public override void OnCreateContextMenu (IContextMenu menu, View view, IContextMenuContextMenuInfo menuInfo)
		{
			base.OnCreateContextMenu (menu, view, menuInfo);
		}


		public override void OnPause ()
		{
			base.OnPause ();
		}

		public override void OnResume ()
		{
			base.OnResume ();
		}
}
}
