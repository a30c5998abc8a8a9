using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// Shows a photo full size: the "bitmap" extra scaled to the "activity-width-px" extra.
	/// </summary>
	[Activity(Label = "Image")]
	public class ImageActivity : Base_Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			SetContentView(Resource.Layout.image_activity);
			var bitmap = (Bitmap)Intent.GetParcelableExtra("bitmap");
			int widthPx = (int)Intent.GetFloatExtra("activity-width-px", bitmap.Width);
			FindViewById<ImageView>(Resource.Id.imgFull).SetImageBitmap(Bitmap.CreateScaledBitmap(bitmap, widthPx, bitmap.Height * widthPx / bitmap.Width, true));
		}
	}
}
