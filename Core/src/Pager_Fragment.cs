/*
 * Shows one node as a pager cell in a browser activity. It inflates a layout, shows the node's
 * name, styles the container and tags the view with the node and tag name. A new instance gets its
 * state from newInstance. One recreated by the system reads node ID, tag name, paging count and,
 * when saved, the node's JSON from the bundle written in OnSaveInstanceState. OnAttach must run
 * before OnCreateView, which reads the application from the stored activity.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Newtonsoft.Json;
using Android.OS;
using Android.Support.V4.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json.Linq;

namespace Core
{
    public class Pager_Fragment : Browser_Base_Fragment
    {

        public CoreApplication app;
        public float parentWidthPx;

        BrowserViewHelper.CellStyle cellStyles;
        int pagingCount;

        public Pager_Fragment()
        {
        }

        /// <summary>
        /// parentWidthPx defaults to 0 and is not written to the saved state, so a recreated
        /// fragment styles its container with 0.
        /// </summary>
        public static Pager_Fragment newInstance(INode _node, string _tagName, int _pagingCount, float _parentWidthPx = 0)
        {
            return new Pager_Fragment
            {
                node = _node,
                tagName = _tagName,
                pagingCount = _pagingCount,
                parentWidthPx = _parentWidthPx

            };
        }

        public override void OnSaveInstanceState(Bundle savedInstanceState)
        {
            savedInstanceState.PutString("nodeID", node.ID);
            savedInstanceState.PutString("tagName", tagName);
            savedInstanceState.PutInt("pagingCount", pagingCount);

            // The JSON copy lets OnCreateView rebuild the node when the store no longer holds that
            // ID; it is saved only when the node carries a nodeJSON tag.
            if (node.HasTags() && node.Tags.ContainsKey("nodeJSON"))
            {
                savedInstanceState.PutString("nodeJSON", node.Tags["nodeJSON"]);
            }

            base.OnSaveInstanceState(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
        {
            app = (CoreApplication)activity.Application;

            // node is null when the system recreated the fragment through the parameterless
            // constructor; bundle is then the saved state, searched by ID first and by JSON
            // second.
            if (node == null)
            {
                node = app.NodeStore.NodeWithID(bundle.GetString("nodeID"));

                // If the JSON is absent or does not parse, the error is swallowed and node stays
                // null, so the cell removes itself below.
                if (node == null)
                {
                    String nodeJSON = bundle.GetString("nodeJSON");
                    try
                    {
                        JObject jNode = JObject.Parse(nodeJSON);
                        node = NodeFactory.GetNode(jNode);
                    }
                    catch { }
                }
            }
            if (tagName == null)
            {
                tagName = bundle.GetString("tagName");
            }
            if (node == null)
                return RemoveForMissingNode ();
            // A count of 0 is treated as unset, so a fragment created with 0 takes the saved
            // value.
            if (pagingCount == 0)
            {
                pagingCount = bundle.GetInt("pagingCount");
            }

            fragmentView = inflater.Inflate(Resource.Layout.pager_content, container, false);


            var textNodeName = fragmentView.FindViewById(Resource.Id.text_node_name) as TextView;
            textNodeName.Text = node.Name;




            // Set up the container view 
            cellStyles = new BrowserViewHelper.CellStyle(node);
            BrowserViewHelper.SetContainerStyles(activity, cellStyles, fragmentView, node.ID, parentWidthPx);

            // Looked up once by the tag "list"; the click handler removes this fragment through
            // that fragment's child manager, so this fragment must have been added there.
            var parentListFragment = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag("list");

            this.fragmentView.Click += (object sender, EventArgs args) =>
            {
                var fragTransaction = parentListFragment.ChildFragmentManager.BeginTransaction();
                fragTransaction.SetTransition(Android.Support.V4.App.FragmentTransaction.TransitFragmentFade);
                fragTransaction.Remove(this);
                fragTransaction.Commit();
            };

            SetUpView();


            FragmentViewTag viewTag = new FragmentViewTag(node, tagName);
            // View.Tag takes a Java object, so the managed FragmentViewTag is wrapped.
            fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(viewTag);



            return fragmentView;
        }


        public void SetUpView()
        {



        }

        public override void UpdateContent(INode _node)
        {

        }


        public override void OnAttach(Android.App.Activity _activity)
        {
            base.OnAttach(_activity);

            // The cast throws InvalidCastException if the host is not an ABS_Browser_Activity.
            activity = (ABS_Browser_Activity)_activity;

        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
        }


    }
}
