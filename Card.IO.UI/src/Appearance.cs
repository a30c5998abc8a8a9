/*
 * Gives .NET code access to the static fields and two static methods of the Java class
 * io/card/payment/ui/Appearance through JNI, so callers can read or replace the drawable,
 * typeface, int and int-array values stored there. Every property takes the same path: it resolves
 * the Java class through class_ref, looks up a field ID on first use and caches it, then reads or
 * writes the static field with the JNIEnv call that matches the field's type. The values live only
 * on the Java side, so a write through any property is seen by Java code reading that field and by
 * any later read here. Object and array values cross the boundary as JNI local references, which
 * are either handed to a managed wrapper or deleted right after use.
 */
using Android.Runtime;
using System;
using System.Collections.Generic;


namespace Card.IO.UI
{
	/// <summary>
	/// Controls the look and feel of the Card.io UI.
	/// </summary>
	[global::Android.Runtime.RegisterAttribute ("io/card/payment/ui/Appearance", DoNotGenerateAcw=true)]
	public class Appearance : global::Java.Lang.Object {
		/// <summary>
		/// Cached JNI field ID for ACTIONBAR_BACKGROUND. IntPtr.Zero means it has not been looked
		/// up yet. Every property below follows this pattern with its own cached ID field, so one
		/// lookup serves all later reads and writes.
		/// </summary>
		static IntPtr ACTIONBAR_BACKGROUND_jfieldId;

		/// <summary>
		/// Reads and writes a Java static field of type Drawable. The getter wraps whatever object
		/// the field currently holds, and the setter stores the given drawable in that field.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("ACTIONBAR_BACKGROUND")]
		public static global::Android.Graphics.Drawables.Drawable ActionbarBackground {
			// The getter and the setter each run the lazy lookup, so either one may be the first
			// access that fills the cached ID.
			get {
				// The lookup needs the exact Java field name and JNI type descriptor. If either
				// does not match the Java declaration, the failure shows up only when the property
				// is first used, not when the code is built.
				if (ACTIONBAR_BACKGROUND_jfieldId == IntPtr.Zero)
					ACTIONBAR_BACKGROUND_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "ACTIONBAR_BACKGROUND", "Landroid/graphics/drawable/Drawable;");

				// GetStaticObjectField returns a new local reference that this call owns.
				IntPtr __ret = JNIEnv.GetStaticObjectField (class_ref, ACTIONBAR_BACKGROUND_jfieldId);
				// TransferLocalRef passes ownership of that local reference to GetObject, which
				// then releases it. That is why no DeleteLocalRef follows in the getter.
				return global::Java.Lang.Object.GetObject<global::Android.Graphics.Drawables.Drawable>(__ret, JniHandleOwnership.TransferLocalRef);
			}
			// The setter writes straight through to Java and keeps no managed copy, so a later get
			// reads back whatever the field holds at that moment, including values that Java code
			// changed.
			set {
				if (ACTIONBAR_BACKGROUND_jfieldId == IntPtr.Zero)
					ACTIONBAR_BACKGROUND_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "ACTIONBAR_BACKGROUND", "Landroid/graphics/drawable/Drawable;");

// Converts the managed wrapper into a fresh local reference for SetStaticField. The cast gives
// both branches of the conditional the same interface type.
IntPtr native_value = JNIEnv.ToLocalJniHandle ((value == null ? (Android.Runtime.IJavaObject) null : value));
				// Once the object is stored, the Java static field holds its own reference to it,
				// so the local reference is no longer needed after this call.
				JNIEnv.SetStaticField (class_ref, ACTIONBAR_BACKGROUND_jfieldId, native_value);
				// Releasing the local reference at once stops repeated writes on the same thread
				// from filling its local reference table.
				JNIEnv.DeleteLocalRef (native_value);
			}
		}

		/// <summary>
		/// Int fields need no handle management, because a JNI int goes across by value in both
		/// directions.
		/// </summary>
		static IntPtr BUTTON_PRIMARY_DISABLED_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_PRIMARY_DISABLED_COLOR")]
		public static int ButtonPrimaryDisabledColor {
			get {
				if (BUTTON_PRIMARY_DISABLED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_DISABLED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_DISABLED_COLOR", "I");

				// GetStaticIntField is correct here only because the descriptor above is "I". The
				// value comes back without any conversion.
				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_PRIMARY_DISABLED_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_PRIMARY_DISABLED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_DISABLED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_DISABLED_COLOR", "I");

				// The value replaces the Java field directly, with no range check, so any int is
				// stored exactly as given.
				JNIEnv.SetStaticField (class_ref, BUTTON_PRIMARY_DISABLED_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_PRIMARY_FOCUS_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_PRIMARY_FOCUS_COLOR")]
		public static int ButtonPrimaryFocusColor {
			get {
				if (BUTTON_PRIMARY_FOCUS_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_FOCUS_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_FOCUS_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_PRIMARY_FOCUS_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_PRIMARY_FOCUS_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_FOCUS_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_FOCUS_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_PRIMARY_FOCUS_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_PRIMARY_NORMAL_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_PRIMARY_NORMAL_COLOR")]
		public static int ButtonPrimaryNormalColor {
			get {
				if (BUTTON_PRIMARY_NORMAL_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_NORMAL_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_NORMAL_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_PRIMARY_NORMAL_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_PRIMARY_NORMAL_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_NORMAL_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_NORMAL_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_PRIMARY_NORMAL_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_PRIMARY_PRESSED_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_PRIMARY_PRESSED_COLOR")]
		public static int ButtonPrimaryPressedColor {
			get {
				if (BUTTON_PRIMARY_PRESSED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_PRESSED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_PRESSED_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_PRIMARY_PRESSED_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_PRIMARY_PRESSED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_PRIMARY_PRESSED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_PRIMARY_PRESSED_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_PRIMARY_PRESSED_COLOR_jfieldId, value);
			}
		}

		/// <summary>
		/// The secondary button values follow the same int path as the primary ones. Each has its
		/// own cached ID, so looking up one field never fills another's.
		/// </summary>
		static IntPtr BUTTON_SECONDARY_DISABLED_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_SECONDARY_DISABLED_COLOR")]
		public static int ButtonSecondaryDisabledColor {
			get {
				if (BUTTON_SECONDARY_DISABLED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_DISABLED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_DISABLED_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_SECONDARY_DISABLED_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_SECONDARY_DISABLED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_DISABLED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_DISABLED_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_SECONDARY_DISABLED_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_SECONDARY_FOCUS_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_SECONDARY_FOCUS_COLOR")]
		public static int ButtonSecondaryFocusColor {
			get {
				if (BUTTON_SECONDARY_FOCUS_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_FOCUS_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_FOCUS_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_SECONDARY_FOCUS_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_SECONDARY_FOCUS_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_FOCUS_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_FOCUS_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_SECONDARY_FOCUS_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_SECONDARY_NORMAL_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_SECONDARY_NORMAL_COLOR")]
		public static int ButtonSecondaryNormalColor {
			get {
				if (BUTTON_SECONDARY_NORMAL_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_NORMAL_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_NORMAL_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_SECONDARY_NORMAL_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_SECONDARY_NORMAL_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_NORMAL_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_NORMAL_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_SECONDARY_NORMAL_COLOR_jfieldId, value);
			}
		}

		static IntPtr BUTTON_SECONDARY_PRESSED_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_SECONDARY_PRESSED_COLOR")]
		public static int ButtonSecondaryPressedColor {
			get {
				if (BUTTON_SECONDARY_PRESSED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_PRESSED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_PRESSED_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, BUTTON_SECONDARY_PRESSED_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (BUTTON_SECONDARY_PRESSED_COLOR_jfieldId == IntPtr.Zero)
					BUTTON_SECONDARY_PRESSED_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_SECONDARY_PRESSED_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, BUTTON_SECONDARY_PRESSED_COLOR_jfieldId, value);
			}
		}

		/// <summary>
		/// Cached ID for an int-array field. The "[I" descriptor marks a Java int[] and must match
		/// the Java declaration for the lookup to succeed.
		/// </summary>
		static IntPtr BUTTON_STATE_DISABLED_jfieldId;

		/// <summary>
		/// Exposes the Java int array as IList&lt;int&gt; in both directions. It goes through
		/// JavaArray rather than the int or object calls used elsewhere.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("BUTTON_STATE_DISABLED")]
		public static global::System.Collections.Generic.IList<int> ButtonStateDisabled {
			get {
				if (BUTTON_STATE_DISABLED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_DISABLED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_DISABLED", "[I");

				// FromJniHandle builds an IList<int> from the array handle. Because of
				// TransferLocalRef, it also takes over the local reference that
				// GetStaticObjectField returned.
				return global::Android.Runtime.JavaArray<int>.FromJniHandle (JNIEnv.GetStaticObjectField (class_ref, BUTTON_STATE_DISABLED_jfieldId), JniHandleOwnership.TransferLocalRef);
			}
			set {
				if (BUTTON_STATE_DISABLED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_DISABLED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_DISABLED", "[I");

// ToLocalJniHandle turns the managed list into a local reference to a Java int array, which is the
// form SetStaticField can store in an int[] field.
IntPtr native_value = global::Android.Runtime.JavaArray<int>.ToLocalJniHandle (value);
				JNIEnv.SetStaticField (class_ref, BUTTON_STATE_DISABLED_jfieldId, native_value);
				// The Java field now holds its own reference to the array, so this local reference
				// is released here in the same way as in the drawable setter.
				JNIEnv.DeleteLocalRef (native_value);
			}
		}

		static IntPtr BUTTON_STATE_FOCUSED_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_STATE_FOCUSED")]
		public static global::System.Collections.Generic.IList<int> ButtonStateFocused {
			get {
				if (BUTTON_STATE_FOCUSED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_FOCUSED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_FOCUSED", "[I");

				return global::Android.Runtime.JavaArray<int>.FromJniHandle (JNIEnv.GetStaticObjectField (class_ref, BUTTON_STATE_FOCUSED_jfieldId), JniHandleOwnership.TransferLocalRef);
			}
			set {
				if (BUTTON_STATE_FOCUSED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_FOCUSED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_FOCUSED", "[I");

IntPtr native_value = global::Android.Runtime.JavaArray<int>.ToLocalJniHandle (value);
				JNIEnv.SetStaticField (class_ref, BUTTON_STATE_FOCUSED_jfieldId, native_value);
				JNIEnv.DeleteLocalRef (native_value);
			}
		}

		/// <summary>
		/// Same read and write path as ButtonStateDisabled, bound to BUTTON_STATE_NORMAL with its
		/// own cached ID.
		/// </summary>
		static IntPtr BUTTON_STATE_NORMAL_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_STATE_NORMAL")]
		public static global::System.Collections.Generic.IList<int> ButtonStateNormal {
			get {
				if (BUTTON_STATE_NORMAL_jfieldId == IntPtr.Zero)
					BUTTON_STATE_NORMAL_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_NORMAL", "[I");

				return global::Android.Runtime.JavaArray<int>.FromJniHandle (JNIEnv.GetStaticObjectField (class_ref, BUTTON_STATE_NORMAL_jfieldId), JniHandleOwnership.TransferLocalRef);
			}
			set {
				if (BUTTON_STATE_NORMAL_jfieldId == IntPtr.Zero)
					BUTTON_STATE_NORMAL_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_NORMAL", "[I");

IntPtr native_value = global::Android.Runtime.JavaArray<int>.ToLocalJniHandle (value);
				JNIEnv.SetStaticField (class_ref, BUTTON_STATE_NORMAL_jfieldId, native_value);
				JNIEnv.DeleteLocalRef (native_value);
			}
		}

		static IntPtr BUTTON_STATE_PRESSED_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("BUTTON_STATE_PRESSED")]
		public static global::System.Collections.Generic.IList<int> ButtonStatePressed {
			get {
				if (BUTTON_STATE_PRESSED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_PRESSED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_PRESSED", "[I");

				return global::Android.Runtime.JavaArray<int>.FromJniHandle (JNIEnv.GetStaticObjectField (class_ref, BUTTON_STATE_PRESSED_jfieldId), JniHandleOwnership.TransferLocalRef);
			}
			set {
				if (BUTTON_STATE_PRESSED_jfieldId == IntPtr.Zero)
					BUTTON_STATE_PRESSED_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "BUTTON_STATE_PRESSED", "[I");

IntPtr native_value = global::Android.Runtime.JavaArray<int>.ToLocalJniHandle (value);
				JNIEnv.SetStaticField (class_ref, BUTTON_STATE_PRESSED_jfieldId, native_value);
				JNIEnv.DeleteLocalRef (native_value);
			}
		}

		/// <summary>
		/// Int field accessed by value. Like the button colors, it is read and written directly on
		/// the Java class, with no checking or conversion on the managed side.
		/// </summary>
		static IntPtr DEFAULT_BACKGROUND_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("DEFAULT_BACKGROUND_COLOR")]
		public static int DefaultBackgroundColor {
			get {
				if (DEFAULT_BACKGROUND_COLOR_jfieldId == IntPtr.Zero)
					DEFAULT_BACKGROUND_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "DEFAULT_BACKGROUND_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, DEFAULT_BACKGROUND_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (DEFAULT_BACKGROUND_COLOR_jfieldId == IntPtr.Zero)
					DEFAULT_BACKGROUND_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "DEFAULT_BACKGROUND_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, DEFAULT_BACKGROUND_COLOR_jfieldId, value);
			}
		}

		static IntPtr PAL_BLUE_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("PAL_BLUE_COLOR")]
		public static int PalBlueColor {
			get {
				if (PAL_BLUE_COLOR_jfieldId == IntPtr.Zero)
					PAL_BLUE_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAL_BLUE_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, PAL_BLUE_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (PAL_BLUE_COLOR_jfieldId == IntPtr.Zero)
					PAL_BLUE_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAL_BLUE_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, PAL_BLUE_COLOR_jfieldId, value);
			}
		}

		static IntPtr PAL_BLUE_COLOR_OPACITY_66_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("PAL_BLUE_COLOR_OPACITY_66")]
		public static int PalBlueColorOpacity66 {
			get {
				if (PAL_BLUE_COLOR_OPACITY_66_jfieldId == IntPtr.Zero)
					PAL_BLUE_COLOR_OPACITY_66_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAL_BLUE_COLOR_OPACITY_66", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, PAL_BLUE_COLOR_OPACITY_66_jfieldId);
				return __ret;
			}
			set {
				if (PAL_BLUE_COLOR_OPACITY_66_jfieldId == IntPtr.Zero)
					PAL_BLUE_COLOR_OPACITY_66_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAL_BLUE_COLOR_OPACITY_66", "I");

				JNIEnv.SetStaticField (class_ref, PAL_BLUE_COLOR_OPACITY_66_jfieldId, value);
			}
		}

		static IntPtr PAY_BLUE_COLOR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("PAY_BLUE_COLOR")]
		public static int PayBlueColor {
			get {
				if (PAY_BLUE_COLOR_jfieldId == IntPtr.Zero)
					PAY_BLUE_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAY_BLUE_COLOR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, PAY_BLUE_COLOR_jfieldId);
				return __ret;
			}
			set {
				if (PAY_BLUE_COLOR_jfieldId == IntPtr.Zero)
					PAY_BLUE_COLOR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "PAY_BLUE_COLOR", "I");

				JNIEnv.SetStaticField (class_ref, PAY_BLUE_COLOR_jfieldId, value);
			}
		}

		/// <summary>
		/// The text values use the same by-value int path. A write here changes what Java code
		/// reads from TEXT_COLOR_ERROR from then on.
		/// </summary>
		static IntPtr TEXT_COLOR_ERROR_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("TEXT_COLOR_ERROR")]
		public static int TextColorError {
			get {
				if (TEXT_COLOR_ERROR_jfieldId == IntPtr.Zero)
					TEXT_COLOR_ERROR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_ERROR", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, TEXT_COLOR_ERROR_jfieldId);
				return __ret;
			}
			set {
				if (TEXT_COLOR_ERROR_jfieldId == IntPtr.Zero)
					TEXT_COLOR_ERROR_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_ERROR", "I");

				JNIEnv.SetStaticField (class_ref, TEXT_COLOR_ERROR_jfieldId, value);
			}
		}

		static IntPtr TEXT_COLOR_LABEL_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("TEXT_COLOR_LABEL")]
		public static int TextColorLabel {
			get {
				if (TEXT_COLOR_LABEL_jfieldId == IntPtr.Zero)
					TEXT_COLOR_LABEL_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_LABEL", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, TEXT_COLOR_LABEL_jfieldId);
				return __ret;
			}
			set {
				if (TEXT_COLOR_LABEL_jfieldId == IntPtr.Zero)
					TEXT_COLOR_LABEL_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_LABEL", "I");

				JNIEnv.SetStaticField (class_ref, TEXT_COLOR_LABEL_jfieldId, value);
			}
		}

		static IntPtr TEXT_COLOR_LIGHT_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("TEXT_COLOR_LIGHT")]
		public static int TextColorLight {
			get {
				if (TEXT_COLOR_LIGHT_jfieldId == IntPtr.Zero)
					TEXT_COLOR_LIGHT_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_LIGHT", "I");

				int __ret = JNIEnv.GetStaticIntField (class_ref, TEXT_COLOR_LIGHT_jfieldId);
				return __ret;
			}
			set {
				if (TEXT_COLOR_LIGHT_jfieldId == IntPtr.Zero)
					TEXT_COLOR_LIGHT_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TEXT_COLOR_LIGHT", "I");

				JNIEnv.SetStaticField (class_ref, TEXT_COLOR_LIGHT_jfieldId, value);
			}
		}

		/// <summary>
		/// A Typeface field uses the object path: the descriptor names android/graphics/Typeface,
		/// and local references are handled the same way as in ActionbarBackground.
		/// </summary>
		static IntPtr TYPEFACE_BUTTON_jfieldId;

		[global::Android.Runtime.RegisterAttribute ("TYPEFACE_BUTTON")]
		public static global::Android.Graphics.Typeface TypefaceButton {
			get {
				if (TYPEFACE_BUTTON_jfieldId == IntPtr.Zero)
					TYPEFACE_BUTTON_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TYPEFACE_BUTTON", "Landroid/graphics/Typeface;");

				IntPtr __ret = JNIEnv.GetStaticObjectField (class_ref, TYPEFACE_BUTTON_jfieldId);
				// Ownership of the returned local reference passes to GetObject, so the caller
				// receives a managed Typeface wrapper and has no handle to release.
				return global::Java.Lang.Object.GetObject<global::Android.Graphics.Typeface>(__ret, JniHandleOwnership.TransferLocalRef);
			}
			set {
				if (TYPEFACE_BUTTON_jfieldId == IntPtr.Zero)
					TYPEFACE_BUTTON_jfieldId = JNIEnv.GetStaticFieldID (class_ref, "TYPEFACE_BUTTON", "Landroid/graphics/Typeface;");

// Wraps the Typeface's handle in a new local reference for the store. The reference is freed two
// lines later, once the field holds the object.
IntPtr native_value = JNIEnv.ToLocalJniHandle ((value == null ? (Android.Runtime.IJavaObject) null : value));
				JNIEnv.SetStaticField (class_ref, TYPEFACE_BUTTON_jfieldId, native_value);
				JNIEnv.DeleteLocalRef (native_value);
			}
		}
		/// <summary>
		/// Holds the Java class reference once it has been found. It starts as IntPtr.Zero and is
		/// filled through the ref parameter of FindClass.
		/// </summary>
		internal static IntPtr java_class_handle;
		/// <summary>
		/// Every field lookup, method lookup, read, write and call in this class passes through
		/// here. FindClass resolves the class by its JNI name on first use and stores the handle in
		/// java_class_handle, so later calls reuse it.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return JNIEnv.FindClass ("io/card/payment/ui/Appearance", ref java_class_handle);
			}
		}

		/// <summary>
		/// Java.Lang.Object checks ThresholdClass and ThresholdType to tell whether an instance is
		/// exactly this binding or a managed subclass of it.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get {  return class_ref; }
		}

		protected override global::System.Type ThresholdType {
			get { return typeof (Appearance); }
		}

		/// <summary>
		/// Cached method ID for the static Java method buttonBackgroundPrimary. It is resolved on
		/// the first call and reused afterwards.
		/// </summary>
		static IntPtr id_buttonBackgroundPrimary_Landroid_content_Context_;
		/// <summary>
		/// The registration ties this method to the Java name and signature so the runtime can map
		/// the two.
		/// </summary>
		[global::Android.Runtime.RegisterAttribute ("buttonBackgroundPrimary", "(Landroid/content/Context;)Landroid/graphics/drawable/Drawable;", "")]
		public static global::Android.Graphics.Drawables.Drawable ButtonBackgroundPrimary (global::Android.Content.Context p0)
		{
			// The descriptor declares one Context argument and a Drawable result. It must match
			// the Java method exactly, or the lookup fails on the first call.
			if (id_buttonBackgroundPrimary_Landroid_content_Context_ == IntPtr.Zero)
				id_buttonBackgroundPrimary_Landroid_content_Context_ = JNIEnv.GetStaticMethodID (class_ref, "buttonBackgroundPrimary", "(Landroid/content/Context;)Landroid/graphics/drawable/Drawable;");
			// The context goes across as a JValue that carries its JNI handle. The returned local
			// reference is handed to GetObject with TransferLocalRef, so the caller gets a managed
			// Drawable and owns no raw reference.
			global::Android.Graphics.Drawables.Drawable __ret = global::Java.Lang.Object.GetObject<global::Android.Graphics.Drawables.Drawable> (JNIEnv.CallStaticObjectMethod  (class_ref, id_buttonBackgroundPrimary_Landroid_content_Context_, new JValue (p0)), JniHandleOwnership.TransferLocalRef);
			return __ret;
		}

		/// <summary>
		/// Same lazy lookup and call path as ButtonBackgroundPrimary, aimed at
		/// buttonBackgroundSecondary with its own cached method ID.
		/// </summary>
		static IntPtr id_buttonBackgroundSecondary_Landroid_content_Context_;
		[global::Android.Runtime.RegisterAttribute ("buttonBackgroundSecondary", "(Landroid/content/Context;)Landroid/graphics/drawable/Drawable;", "")]
		public static global::Android.Graphics.Drawables.Drawable ButtonBackgroundSecondary (global::Android.Content.Context p0)
		{
			if (id_buttonBackgroundSecondary_Landroid_content_Context_ == IntPtr.Zero)
				id_buttonBackgroundSecondary_Landroid_content_Context_ = JNIEnv.GetStaticMethodID (class_ref, "buttonBackgroundSecondary", "(Landroid/content/Context;)Landroid/graphics/drawable/Drawable;");
			// Like the primary variant, this makes one JNI call per invocation and caches nothing
			// about the Drawable it returns.
			global::Android.Graphics.Drawables.Drawable __ret = global::Java.Lang.Object.GetObject<global::Android.Graphics.Drawables.Drawable> (JNIEnv.CallStaticObjectMethod  (class_ref, id_buttonBackgroundSecondary_Landroid_content_Context_, new JValue (p0)), JniHandleOwnership.TransferLocalRef);
			return __ret;
		}

		/// <summary>
		/// The runtime uses this constructor to wrap an existing Java Appearance object. The
		/// transfer argument tells the base class what kind of reference javaReference is and
		/// whether the wrapper takes ownership of it.
		/// </summary>
		protected Appearance (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}
	}
}
