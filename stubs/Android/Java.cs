// Stand-in of the Java side of Xamarin.Android (Java.Lang, Java.Util, Android.Runtime): Java objects, a JNI handle table and Java classes' static fields, all in memory.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Android.Runtime;

namespace Java.Lang
{
	public interface ICharSequence : IJavaObject { }

	public class Object : IJavaObject
	{
		IntPtr handle;

		public Object() { }
		/// <summary>
		/// The handle and ownership are ignored and no object is bound to them. The Xamarin.Android
		/// constructor wraps the given Java reference.
		/// </summary>
		protected Object(IntPtr handle, JniHandleOwnership transfer) { }

		/// <summary>
		/// The handle is just the next counter value from JNIEnv.NextHandle, made on first read. It
		/// is not a reference into a Java VM.
		/// </summary>
		public IntPtr Handle { get { if (handle == IntPtr.Zero) handle = JNIEnv.NextHandle(); return handle; } }
		protected virtual IntPtr ThresholdClass => IntPtr.Zero;
		protected virtual Type ThresholdType => GetType();

		public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class, IJavaObject => (T)JNIEnv.Take(handle, transfer);
		/// <summary>
		/// Dispose does nothing here. Xamarin.Android's Dispose releases the object's Java
		/// reference.
		/// </summary>
		public void Dispose() { }

		// A string kept in a Tag comes back unchanged through ToString().
		public static implicit operator Object(string value) => value == null ? null : new Boxed(value);
		internal static Object Box(object value) => value as Object ?? (value == null ? null : new Boxed(value));
	}

	// Wraps a managed value (a string, an adapter item) as a Java object.
	internal sealed class Boxed : Object, ICharSequence
	{
		internal readonly object Value;
		internal Boxed(object value) { Value = value; }
		public override string ToString() => Value.ToString();
	}
}

namespace Java.Util
{
	internal static class StandIn { }
}

namespace Android.Runtime
{
	public interface IJavaObject : IDisposable
	{
		IntPtr Handle { get; }
	}

	public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field | AttributeTargets.Constructor)]
	public sealed class RegisterAttribute : Attribute
	{
		public RegisterAttribute(string name) { Name = name; }
		public RegisterAttribute(string name, string signature, string connector) : this(name) { Signature = signature; Connector = connector; }
		public string Name { get; }
		public string Signature { get; }
		public string Connector { get; }
		public bool DoNotGenerateAcw { get; set; }
	}

	[AttributeUsage(AttributeTargets.Assembly)]
	public sealed class ResourceDesignerAttribute : Attribute
	{
		public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
		public string FullName { get; }
		public bool IsApplication { get; set; }
	}

	public struct JValue
	{
		internal readonly object Value;
		public JValue(IJavaObject value) { Value = value; }
	}

	// Handles are plain numbers: local references map to objects; classes and member ids never change.
	public static class JNIEnv
	{
		static readonly object gate = new object();
		static readonly Dictionary<IntPtr, object> refs = new Dictionary<IntPtr, object>();
		static readonly Dictionary<string, IntPtr> ids = new Dictionary<string, IntPtr>();
		static readonly Dictionary<IntPtr, JavaClass> classes = new Dictionary<IntPtr, JavaClass>();
		static readonly Dictionary<IntPtr, string> members = new Dictionary<IntPtr, string>();
		static long last;

		internal static IntPtr NextHandle() => (IntPtr)Interlocked.Increment(ref last);

		internal static IntPtr NewRef(object value)
		{
			if (value == null)
				return IntPtr.Zero;
			var h = NextHandle();
			lock (gate)
				refs[h] = value;
			return h;
		}

		internal static object Take(IntPtr handle, JniHandleOwnership transfer)
		{
			if (handle == IntPtr.Zero)
				return null;
			lock (gate)
			{
				if (!refs.TryGetValue(handle, out var value))
					throw new ArgumentException("JNI ERROR: invalid reference 0x" + handle.ToString("x"));
				if (transfer == JniHandleOwnership.TransferLocalRef)
					refs.Remove(handle);
				return value;
			}
		}

		public static IntPtr FindClass(string className)
		{
			lock (gate)
			{
				if (ids.TryGetValue(className, out var id))
					return id;
				var c = JavaClass.Find(className) ?? throw new InvalidOperationException("java.lang.NoClassDefFoundError: " + className);
				ids[className] = id = NextHandle();
				classes[id] = c;
				return id;
			}
		}

		public static IntPtr FindClass(string className, ref IntPtr cachedHandle)
		{
			if (cachedHandle == IntPtr.Zero)
				cachedHandle = FindClass(className);
			return cachedHandle;
		}

		public static IntPtr GetStaticFieldID(IntPtr jclass, string name, string sig) => Member(jclass, name, sig, false);
		public static IntPtr GetStaticMethodID(IntPtr jclass, string name, string sig) => Member(jclass, name, sig, true);

		static IntPtr Member(IntPtr jclass, string name, string sig, bool method)
		{
			var c = Class(jclass);
			if (!c.Has(method, name, sig))
				throw new InvalidOperationException((method ? "java.lang.NoSuchMethodError: " : "java.lang.NoSuchFieldError: ") + c.Name + "." + name + " " + sig);
			var key = c.Name + (method ? "#" : ".") + name + sig;
			lock (gate)
			{
				if (!ids.TryGetValue(key, out var id))
				{
					ids[key] = id = NextHandle();
					members[id] = name;
				}
				return id;
			}
		}

		static JavaClass Class(IntPtr jclass)
		{
			lock (gate)
				return classes.TryGetValue(jclass, out var c) ? c : throw new ArgumentException("JNI ERROR: not a class handle");
		}

		static string Name(IntPtr memberId)
		{
			lock (gate)
				return members.TryGetValue(memberId, out var n) ? n : throw new ArgumentException("JNI ERROR: not a member id");
		}

		public static IntPtr GetStaticObjectField(IntPtr jclass, IntPtr fieldId) => NewRef(Class(jclass).Get(Name(fieldId)));
		public static int GetStaticIntField(IntPtr jclass, IntPtr fieldId) => (int)Class(jclass).Get(Name(fieldId));
		public static void SetStaticField(IntPtr jclass, IntPtr fieldId, IntPtr value) => Class(jclass).Set(Name(fieldId), Take(value, JniHandleOwnership.DoNotTransfer));
		public static void SetStaticField(IntPtr jclass, IntPtr fieldId, int value) => Class(jclass).Set(Name(fieldId), value);

		public static IntPtr CallStaticObjectMethod(IntPtr jclass, IntPtr methodId, params JValue[] args) =>
			NewRef(Class(jclass).Call(Name(methodId), args.Select(a => a.Value).ToArray()));

		public static IntPtr ToLocalJniHandle(IJavaObject value) => NewRef(value);

		public static void DeleteLocalRef(IntPtr handle)
		{
			lock (gate)
				refs.Remove(handle);
		}
	}

	// A Java array seen from C#: every read is a fresh copy.
	public class JavaArray<T> : Collection<T>, IJavaObject
	{
		JavaArray(IList<T> items) : base(items.ToList()) { }

		/// <summary>
		/// Handle is always zero here, unlike a Xamarin.Android JavaArray, which wraps a Java array
		/// reference. FromJniHandle gives null when the handle does not hold a T[].
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;
		public void Dispose() { }

		public static JavaArray<T> FromJniHandle(IntPtr handle, JniHandleOwnership transfer) =>
			JNIEnv.Take(handle, transfer) is T[] a ? new JavaArray<T>(a) : null;

		public static IntPtr ToLocalJniHandle(IList<T> value) => value == null ? IntPtr.Zero : JNIEnv.NewRef(value.ToArray());
	}

	// A Java class the stand-in knows: its static fields (name → JNI signature) and static methods.
	internal abstract class JavaClass
	{
		readonly Dictionary<string, string> fields = new Dictionary<string, string>();
		readonly Dictionary<string, string> methods = new Dictionary<string, string>();
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		protected JavaClass(string name) { Name = name; }
		internal string Name { get; }

		/// <summary>
		/// Only the class named by CardIOAppearance.Instance can be found. Any other name gives
		/// null, so FindClass throws for it.
		/// </summary>
		internal static JavaClass Find(string name) => name == CardIOAppearance.Instance.Name ? CardIOAppearance.Instance : null;

		protected void Fields(string sig, params string[] names) { foreach (var n in names) fields[n] = sig; }
		protected void Methods(string sig, params string[] names) { foreach (var n in names) methods[n] = sig; }
		internal bool Has(bool method, string name, string sig) => (method ? methods : fields).TryGetValue(name, out var s) && s == sig;

		internal object Get(string name)
		{
			lock (values)
				return values.TryGetValue(name, out var v) ? v : fields[name] == "I" ? 0 : null;
		}

		internal void Set(string name, object value)
		{
			lock (values)
				values[name] = value;
		}

		internal void Reset()
		{
			lock (values)
				values.Clear();
		}

		internal abstract object Call(string method, object[] args);
	}
}
