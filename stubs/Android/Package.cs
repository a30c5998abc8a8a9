// Stand-in of the Android package and resource system: resource ids, layout inflation, colours, drawables, assets, the manifest and shared preferences, read from the app assembly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

namespace AndroidHost
{
	internal static class AppPackage
	{
		static readonly object gate = new object();
		static readonly XNamespace Ns = "http://schemas.android.com/apk/res/android";
		static readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
		static readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
		static Assembly asm;
		static Dictionary<string, string> files;
		static Dictionary<string, string> colors;
		static XElement manifest;
		static int lastId = 0x7f7f0000;

		internal static void Reset()
		{
			lock (gate)
			{
				asm = null;
				files = colors = null;
				manifest = null;
				ids.Clear();
				names.Clear();
			}
		}

		internal static IEnumerable<Type> Types(Assembly a)
		{
			try { return a?.GetTypes() ?? Type.EmptyTypes; }
			catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
		}

		// The app: Device.AppAssembly, else the loaded assembly marked [ResourceDesigner(..., IsApplication = true)].
		static Assembly App
		{
			get
			{
				lock (gate)
				{
					if (asm != null)
						return asm;
					asm = Device.AppAssembly ?? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetCustomAttribute<ResourceDesignerAttribute>()?.IsApplication == true);
					if (asm == null)
						return null;
					files = asm.GetManifestResourceNames().GroupBy(n => n.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
					var designer = asm.GetCustomAttribute<ResourceDesignerAttribute>()?.FullName;
					foreach (var kind in (designer == null ? null : asm.GetType(designer))?.GetNestedTypes() ?? Type.EmptyTypes)
					{
						var byName = ids[kind.Name] = new Dictionary<string, int>();
						var byId = names[kind.Name] = new Dictionary<int, string>();
						foreach (var f in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
						{
							var v = (int)f.GetValue(null);
							byName[f.Name] = v;
							byId.TryAdd(v, f.Name);
						}
					}
					return asm;
				}
			}
		}

		// An @+id/x the designer lacks gets a new id.
		internal static int Id(string kind, string name)
		{
			_ = App;
			lock (gate)
			{
				if (ids.TryGetValue(kind, out var m) && m.TryGetValue(name, out var id))
					return id;
				if (kind != "Id")
					return 0;
				if (m == null)
				{
					ids[kind] = m = new Dictionary<string, int>();
					names[kind] = new Dictionary<int, string>();
				}
				m[name] = id = ++lastId;
				names[kind][id] = name;
				return id;
			}
		}

		internal static string Name(string kind, int id)
		{
			_ = App;
			lock (gate)
				return names.TryGetValue(kind, out var m) && m.TryGetValue(id, out var n) ? n : null;
		}

		static Exception NotFound(object what) => new InvalidOperationException("android.content.res.Resources$NotFoundException: " + (what is int id ? "Resource ID #0x" + id.ToString("x") : what));

		internal static Stream Open(string path)
		{
			var a = App;
			string real = null;
			lock (gate)
				files?.TryGetValue(path.ToLowerInvariant(), out real);
			return real == null ? null : a.GetManifestResourceStream(real);
		}

		static XElement Xml(string path)
		{
			using (var s = Open(path))
				return s == null ? null : XElement.Load(s);
		}

		// --- Values, drawables, animations, raw files, assets, manifest ---

		internal static Color GetColor(int id) => ColorNamed(Name("Color", id) ?? throw NotFound(id));

		static Color ColorNamed(string name)
		{
			lock (gate)
				colors ??= Xml("Resources/values/colors.xml")?.Elements("color").ToDictionary(e => (string)e.Attribute("name"), e => e.Value.Trim()) ?? new Dictionary<string, string>();
			var value = colors.TryGetValue(name, out var v) ? v : throw NotFound("color " + name);
			return value.StartsWith("@color/") ? ColorNamed(value.Substring(7)) : Color.ParseColor(value);
		}

		internal static Drawable GetDrawable(int id) => DrawableNamed(Name("Drawable", id) ?? throw NotFound(id));

		/// <summary>
		/// Only the root element's name is read: an animation-list gives an AnimationDrawable and
		/// anything else a bare Drawable. A drawable with no XML file still gives a Drawable.
		/// Android builds the drawable from the file's content instead.
		/// </summary>
		static Drawable DrawableNamed(string name) =>
			Xml("Resources/drawable/" + name + ".xml")?.Name.LocalName == "animation-list" ? new AnimationDrawable("animation " + name) : new Drawable("drawable " + name);

		internal static Animation GetAnimation(int id)
		{
			var name = Name("Animation", id) ?? throw NotFound(id);
			using (var s = Open("Resources/anim/" + name + ".xml"))
				return s == null ? throw NotFound("anim " + name) : new XmlAnimation();
		}

		internal static bool HasRaw(int id)
		{
			var name = Name("Raw", id);
			lock (gate)
				return name != null && files != null && files.Keys.Any(k => k.StartsWith(("Resources/raw/" + name + ".").ToLowerInvariant()));
		}

		internal static Stream Asset(string name) =>
			App?.GetManifestResourceStream("Assets/" + name) ?? throw new FileNotFoundException("Asset not found: " + name, name);

		internal static string[] AssetList(string path)
		{
			var prefix = "Assets/" + (string.IsNullOrEmpty(path) ? "" : path.TrimEnd('/') + "/");
			return (App?.GetManifestResourceNames() ?? new string[0]).Where(n => n.StartsWith(prefix)).Select(n => n.Substring(prefix.Length).Split('/')[0]).Distinct().ToArray();
		}

		static XElement Manifest
		{
			get
			{
				if (App == null)
					return new XElement("manifest");
				lock (gate)
					return manifest ??= Xml("AndroidManifest.xml") ?? new XElement("manifest");
			}
		}

		internal static string PackageName => (string)Manifest.Attribute("package") ?? "com.example.app";
		internal static int VersionCode => int.TryParse((string)Manifest.Attribute(Ns + "versionCode"), out var v) ? v : 1;
		internal static string VersionName => (string)Manifest.Attribute(Ns + "versionName") ?? "1.0";

		// --- Layout inflation ---

		internal static View Inflate(Context ctx, int layout, ViewGroup root, bool attach)
		{
			XElement x;
			// These three built-in Android layouts each become a bare TextView with no attributes.
			if (layout == Android.Resource.Layout.SimpleSpinnerItem || layout == Android.Resource.Layout.SimpleSpinnerDropDownItem || layout == Android.Resource.Layout.SimpleListItem1)
				x = new XElement("TextView");
			else
			{
				var name = Name("Layout", layout) ?? throw NotFound(layout);
				x = Xml("Resources/layout/" + name + ".xml") ?? throw NotFound("layout " + name);
			}
			var v = Build(ctx, x, root);
			if (root == null || !attach)
				return v;
			root.AddView(v);
			return root;
		}

		static View Build(Context ctx, XElement x, ViewGroup parent)
		{
			var v = Create(ctx, x);
			string A(string n) => (string)x.Attribute(Ns + n);
			string After(string s, string prefix) => s != null && s.StartsWith(prefix) ? s.Substring(s.IndexOf('/') + 1) : null;
			var id = After(A("id"), "@+id/") ?? After(A("id"), "@id/");
			if (id != null)
				v.Id = Id("Id", id);
			if (v is TextView t)
			{
				if (A("text") != null)
					t.Text = A("text");
				if (A("hint") != null)
					t.Hint = A("hint");
			}
			if (A("visibility") is string vis)
				v.Visibility = vis == "gone" ? ViewStates.Gone : vis == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
			if (A("enabled") != null)
				v.Enabled = A("enabled") == "true";
			if (v is CompoundButton cb && A("checked") != null)
				cb.Checked = A("checked") == "true";
			if (v is LinearLayout ll && A("orientation") != null)
				ll.Orientation = A("orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
			if (v is ImageView iv && After(A("src"), "@drawable/") is string src)
				iv.SetImageDrawable(DrawableNamed(src));
			int w = Dim(A("layout_width")), h = Dim(A("layout_height"));
			v.LayoutParameters = parent != null ? parent.NewLayoutParams(w, h) : new ViewGroup.MarginLayoutParams(w, h);
			if (v is ViewGroup g)
				foreach (var c in x.Elements())
					g.AddView(Build(ctx, c, g));
			return v;
		}

		static View Create(Context ctx, XElement x)
		{
			var n = x.Name.LocalName;
			var own = typeof(View).Assembly;
			var t = n.Contains('.') ? App?.GetType(n) ?? own.GetType(n, false, true) : own.GetType("Android.Widget." + n) ?? own.GetType("Android.Views." + n);
			if (t == null || !typeof(View).IsAssignableFrom(t))
				throw new InvalidOperationException("android.view.InflateException: Error inflating class " + n);
			var withAttrs = t.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
			var ctor = withAttrs ?? t.GetConstructor(new[] { typeof(Context) }) ?? throw new InvalidOperationException("android.view.InflateException: no constructor for " + n);
			var args = withAttrs != null ? new object[] { ctx, new AttributeSet(x) } : new object[] { ctx };
			return (View)ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		static int Dim(string s)
		{
			if (s == "match_parent" || s == "fill_parent")
				return ViewGroup.LayoutParams.MatchParent;
			var m = Regex.Match(s ?? "", @"^(-?[\d.]+)(dp|dip|sp|px)?$");
			if (!m.Success)
				return ViewGroup.LayoutParams.WrapContent;
			var n = float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
			// sp is scaled by Density, just like dp, whereas Android scales sp by the scaled
			// density, which follows the user's font size. Units other than dp, dip, sp and px
			// fail the match and give WrapContent. For example, "12pt" becomes WrapContent.
			return m.Groups[2].Value == "px" || m.Groups[2].Value == "" ? (int)n : (int)(n * Device.Metrics.Density + 0.5f);
		}

		sealed class AttributeSet : IAttributeSet
		{
			readonly XElement x;
			internal AttributeSet(XElement x) { this.x = x; }
			public int AttributeCount => x.Attributes().Count();
			public string GetAttributeValue(string namespaceUri, string name) => (string)x.Attribute(XName.Get(name, namespaceUri ?? ""));
		}
	}

	// One shared-preferences file: <ApplicationData>/shared_prefs/<name>.json, read on first use, written on commit.
	internal sealed class Prefs : Java.Lang.Object, ISharedPreferences
	{
		static readonly Dictionary<string, Prefs> cache = new Dictionary<string, Prefs>();
		readonly Dictionary<string, object> values = new Dictionary<string, object>();
		readonly string path;

		internal static void Reset()
		{
			lock (cache)
				cache.Clear();
		}

		internal static Prefs Get(string name)
		{
			lock (cache)
			{
				if (!cache.TryGetValue(name, out var p))
					cache[name] = p = new Prefs(name);
				return p;
			}
		}

		Prefs(string name)
		{
			path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shared_prefs", name + ".json");
			if (!File.Exists(path))
				return;
			// Android keeps shared preferences as XML. Here they are JSON, and any JSON number is
			// read with GetInt32, so a fraction or an out-of-range number throws.
			foreach (var p in JsonDocument.Parse(File.ReadAllText(path)).RootElement.EnumerateObject())
				values[p.Name] = p.Value.ValueKind switch
				{
					JsonValueKind.String => p.Value.GetString(),
					JsonValueKind.True => true,
					JsonValueKind.False => false,
					_ => p.Value.GetInt32(),
				};
		}

		T Read<T>(string key, T defValue)
		{
			lock (values)
				return values.TryGetValue(key, out var v) && v is T t ? t : defValue;
		}

		public string GetString(string key, string defValue) => Read(key, defValue);
		public bool GetBoolean(string key, bool defValue) => Read(key, defValue);
		public int GetInt(string key, int defValue) => Read(key, defValue);
		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Apply(bool clear, List<Action<Dictionary<string, object>>> changes)
		{
			lock (values)
			{
				if (clear)
					values.Clear();
				changes.ForEach(c => c(values));
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
				// Written whole then moved in place, as Android does, so a reader never sees half a file.
				var written = path + "." + Guid.NewGuid().ToString("N");
				File.WriteAllText(written, JsonSerializer.Serialize(values));
				File.Move(written, path, true);
			}
		}

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly Prefs prefs;
			readonly List<Action<Dictionary<string, object>>> changes = new List<Action<Dictionary<string, object>>>();
			bool clear;

			internal Editor(Prefs prefs) { this.prefs = prefs; }

			ISharedPreferencesEditor Put(string key, object value)
			{
				changes.Add(d => { if (value == null) d.Remove(key); else d[key] = value; });
				return this;
			}

			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor Remove(string key) => Put(key, null);
			public ISharedPreferencesEditor Clear() { clear = true; return this; }

			public bool Commit()
			{
				// Commit always returns true here, and a failed write throws from the file calls.
				// Android's commit returns false when the write fails.
				prefs.Apply(clear, changes);
				return true;
			}

			/// <summary>
			/// Apply writes synchronously, exactly like Commit. Android's apply changes memory at
			/// once and writes to disk in the background.
			/// </summary>
			public void Apply() => Commit();
		}
	}
}
