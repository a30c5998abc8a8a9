// Stand-in of the Android support libraries (Android.Support.V4.App/.View/.Widget, .V7.App/.Widget): fragments with their real lifecycle, fragment managers and transactions run on the UI thread, and the support widgets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AndroidHost;

namespace Android.Support.V4.App
{
	using Android.App;
	using Android.Content;
	using Android.Content.Res;
	using Android.OS;
	using Android.Views;

	public class Fragment : Java.Lang.Object
	{
		internal FragmentManager manager, children;
		internal bool added, started, resumed, viewCreated, hidden;
		View view;

		public Fragment() { }

		public FragmentActivity Activity { get; internal set; }
		public Fragment ParentFragment { get; internal set; }
		public FragmentManager FragmentManager => manager;
		public FragmentManager ChildFragmentManager => children ??= new FragmentManager(null, this);
		public Resources Resources => Activity?.Resources ?? throw new InvalidOperationException("java.lang.IllegalStateException: Fragment " + GetType().Name + " not attached to Activity");
		public string Tag { get; internal set; }
		public Bundle Arguments { get; set; }
		public View View => view;

		public void StartActivity(Intent intent) => Activity.StartActivity(intent);
		public void StartActivityForResult(Intent intent, int requestCode) => Device.Request(intent, requestCode, this);

		public virtual void OnAttach(Android.App.Activity activity) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnSaveInstanceState(Bundle outState) { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo) { }
		public virtual void OnActivityResult(int requestCode, int resultCode, Intent data) { }

		// Lifecycle steps run by the managers; child fragments follow their parent, depth first.
		IEnumerable<Fragment> Kids => children?.added.ToList() ?? new List<Fragment>();

		internal void Attach(FragmentManager fm, string tag)
		{
			manager = fm;
			ParentFragment = fm.parent;
			Activity = fm.Host;
			if (tag != null)
				Tag = tag;
			added = true;
			fm.added.Add(this);
			OnAttach(Activity);
			OnCreate(null);
		}

		internal void CreateView(ViewGroup container)
		{
			viewCreated = true;
			view = OnCreateView(LayoutInflater.From(Activity), container, null);
			if (view == null)
				return;
			container.AddView(view);
			if (hidden)
				view.Visibility = ViewStates.Gone;
		}

		internal void ResumeTree()
		{
			if (started && !resumed)
			{
				resumed = true;
				OnResume();
			}
			foreach (var k in Kids)
				k.ResumeTree();
		}

		internal void PauseTree()
		{
			if (resumed)
			{
				resumed = false;
				OnPause();
			}
			foreach (var k in Kids)
				k.PauseTree();
		}

		internal void Teardown()
		{
			PauseTree();
			if (started)
			{
				started = false;
				OnStop();
			}
			foreach (var k in Kids)
				k.Teardown();
			if (viewCreated)
			{
				viewCreated = false;
				OnDestroyView();
				(view?.Parent as ViewGroup)?.RemoveView(view);
				view = null;
			}
			OnDestroy();
			OnDetach();
			manager.added.Remove(this);
			added = false;
			Activity = null;
			ParentFragment = null;
		}

		internal void SetHidden(bool hide)
		{
			hidden = hide;
			if (view != null)
				view.Visibility = hide ? ViewStates.Gone : ViewStates.Visible;
		}
	}

	// Shows the dialog from OnCreateDialog once attached to the manager's activity.
	public class DialogFragment : Fragment
	{
		Dialog dialog;

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

		public void Show(FragmentManager manager, string tag) => Device.Post(() =>
		{
			// Only OnAttach and OnCreate run, with no OnCreateView, OnStart or OnResume; on
			// Android a shown dialog fragment goes on through its lifecycle up to OnResume.
			Attach(manager, tag);
			dialog = OnCreateDialog(null);
			dialog?.Show();
		});

		/// <summary>
		/// Only the dialog is closed and the fragment stays in the manager's list, while Android's
		/// DialogFragment.dismiss also removes the fragment from its manager.
		/// </summary>
		public void Dismiss() => dialog?.Dismiss();
	}

	public class FragmentActivity : Activity
	{
		FragmentManager fragments;
		public FragmentManager SupportFragmentManager => fragments ??= new FragmentManager(this, null);
		internal override IEnumerable<Fragment> Fragments => fragments?.added.ToList() ?? new List<Fragment>();
	}

	// The activity's manager (parent null) or a fragment's child manager.
	public class FragmentManager : Java.Lang.Object
	{
		readonly FragmentActivity activity;
		internal readonly Fragment parent;
		internal readonly List<Fragment> added = new List<Fragment>();

		internal FragmentManager(FragmentActivity activity, Fragment parent)
		{
			this.activity = activity;
			this.parent = parent;
		}

		internal FragmentActivity Host => activity ?? parent.Activity;
		public IList<Fragment> Fragments => added.ToList();
		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public Fragment FindFragmentByTag(string tag) => tag == null ? null : added.LastOrDefault(f => f.Tag == tag);

		internal void Add(int containerViewId, Fragment f, string tag)
		{
			var root = parent != null ? parent.View : Host?.decor;
			var container = root?.FindViewById(containerViewId) as ViewGroup
				?? throw new ArgumentException("java.lang.IllegalArgumentException: No view found for id 0x" + containerViewId.ToString("x") + " for fragment " + f.GetType().Name);
			f.Attach(this, tag);
			f.CreateView(container);
			f.OnActivityCreated(null);
			f.started = true;
			f.OnStart();
			if (Host.resumed && (parent == null || parent.resumed))
			{
				f.resumed = true;
				f.OnResume();
			}
		}

		internal void Remove(Fragment f)
		{
			if (added.Contains(f))
				f.Teardown();
		}
	}

	// Commit posts the operations to the UI thread; they run in order.
	public class FragmentTransaction : Java.Lang.Object
	{
		public const int TransitFragmentFade = 4099;
		static int lastCommit;
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		FragmentTransaction Op(Action op)
		{
			ops.Add(op);
			return this;
		}

		public FragmentTransaction Add(int containerViewId, Fragment fragment) => Add(containerViewId, fragment, null);
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) => Op(() => manager.Add(containerViewId, fragment, tag));
		public FragmentTransaction Remove(Fragment fragment) => Op(() => manager.Remove(fragment));
		public FragmentTransaction Show(Fragment fragment) => Op(() => fragment.SetHidden(false));
		public FragmentTransaction Hide(Fragment fragment) => Op(() => fragment.SetHidden(true));
		/// <summary>
		/// Both calls ignore their arguments, so nothing is animated, unlike Android.
		/// </summary>
		public FragmentTransaction SetTransition(int transit) => this;
		public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;

		/// <summary>
		/// The returned number only counts commits, while Android returns a negative number for a
		/// transaction not added to the back stack; a second Commit of the same transaction also
		/// runs here, where Android throws IllegalStateException.
		/// </summary>
		public int Commit()
		{
			var work = ops.ToList();
			Device.Post(() => work.ForEach(op => op()));
			return Interlocked.Increment(ref lastCommit);
		}

		/// <summary>
		/// Commit here never checks for saved state, so this is the same call; Android's Commit
		/// throws IllegalStateException after the activity has saved its state.
		/// </summary>
		public int CommitAllowingStateLoss() => Commit();
	}
}

namespace Android.Support.V4.View
{
	internal static class StandIn { }
}

namespace Android.Support.V4.Widget
{
	using Android.Content;
	using Android.Util;
	using Android.Views;

	public class SwipeRefreshLayout : ViewGroup
	{
		public SwipeRefreshLayout(Context context) : base(context) { }
		public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public bool Refreshing { get; set; }
		public event EventHandler Refresh;

		// The user's pull: shows the spinner, then tells the listener.
		internal void Pull()
		{
			Refreshing = true;
			Refresh?.Invoke(this, EventArgs.Empty);
		}
	}

	public class DrawerLayout : ViewGroup
	{
		readonly HashSet<View> open = new HashSet<View>();

		public DrawerLayout(Context context) : base(context) { }
		public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }

		// An open drawer is shown over the content, a closed one is gone.
		public void OpenDrawer(View drawerView) { open.Add(drawerView); drawerView.Visibility = ViewStates.Visible; }
		public void CloseDrawer(View drawerView) { open.Remove(drawerView); drawerView.Visibility = ViewStates.Gone; }
		public bool IsDrawerOpen(View drawer) => open.Contains(drawer);
	}
}

namespace Android.Support.V7.App
{
	using System;
	using Android.Content;
	using Android.Support.V4.App;

	public class AppCompatActivity : FragmentActivity { }

	public class ActionBarActivity : AppCompatActivity { }

	public class AppCompatDialog : Android.App.Dialog
	{
		public AppCompatDialog(Context context) : base(context) { }
	}

	public class AlertDialog : AppCompatDialog
	{
		protected internal AlertDialog(Context context) : base(context) { }

		public void SetMessage(string message) => Message = message;

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog dialog;
			public Builder(Context context) { dialog = new AlertDialog(context); }
			public Builder SetTitle(string title) { dialog.SetTitle(title); return this; }
			public Builder SetMessage(string message) { dialog.SetMessage(message); return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { dialog.SetButton(-1, text, handler); return this; }
			/// <summary>
			/// The dialog is made once in the constructor, so each Show on one Builder shows that
			/// same AlertDialog again; Android's Builder makes a new dialog on each Show.
			/// </summary>
			public AlertDialog Show() { dialog.Show(); return dialog; }
		}
	}
}

namespace Android.Support.V7.Widget
{
	internal static class StandIn { }
}
