// Stand-in of the card scanner's Java side (io/card/payment/ui/Appearance): its static fields hold what was last written, its button backgrounds are new GradientDrawables.
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Runtime
{
	internal sealed class CardIOAppearance : JavaClass
	{
		internal static readonly CardIOAppearance Instance = new CardIOAppearance();
		const string Drawable = "Landroid/graphics/drawable/Drawable;";

		CardIOAppearance() : base("io/card/payment/ui/Appearance")
		{
			Fields(Drawable, "ACTIONBAR_BACKGROUND");
			Fields("Landroid/graphics/Typeface;", "TYPEFACE_BUTTON");
			Fields("[I", "BUTTON_STATE_DISABLED", "BUTTON_STATE_FOCUSED", "BUTTON_STATE_NORMAL", "BUTTON_STATE_PRESSED");
			Fields("I", "BUTTON_PRIMARY_DISABLED_COLOR", "BUTTON_PRIMARY_FOCUS_COLOR", "BUTTON_PRIMARY_NORMAL_COLOR", "BUTTON_PRIMARY_PRESSED_COLOR",
				"BUTTON_SECONDARY_DISABLED_COLOR", "BUTTON_SECONDARY_FOCUS_COLOR", "BUTTON_SECONDARY_NORMAL_COLOR", "BUTTON_SECONDARY_PRESSED_COLOR",
				"DEFAULT_BACKGROUND_COLOR", "PAL_BLUE_COLOR", "PAL_BLUE_COLOR_OPACITY_66", "PAY_BLUE_COLOR",
				"TEXT_COLOR_ERROR", "TEXT_COLOR_LABEL", "TEXT_COLOR_LIGHT");
			Methods("(Landroid/content/Context;)" + Drawable, "buttonBackgroundPrimary", "buttonBackgroundSecondary");
		}

		/// <summary>
		/// Any method name other than buttonBackgroundPrimary gets the secondary colour, and the
		/// Context argument is ignored.
		/// </summary>
		internal override object Call(string method, object[] args)
		{
			var d = new GradientDrawable();
			d.SetColor((int)Get(method == "buttonBackgroundPrimary" ? "BUTTON_PRIMARY_NORMAL_COLOR" : "BUTTON_SECONDARY_NORMAL_COLOR"));
			return d;
		}
	}
}
