/*
 * Shows an image control's title, a button that starts the device's content picker, and the picked
 * image. The pick is started through the fragment tagged "list", which records this node's ID. The
 * result arrives in OnActivityResult, which stores the image's raw bytes, base64 encoded, in the
 * application's FormValues under the node's ID.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Core
{
	/// <summary>
	/// An image form control: asks the device for an image and keeps it, base64 encoded, as the
	/// control's form value.
	/// </summary>
	public class Browser_FormImagePicker_Fragment : Browser_Base_Fragment
	{
		/// <summary>
		/// Request code of the pick; OnActivityResult ignores results with any other code.
		/// </summary>
		const int PickImageRequest = 1;
		public CoreApplication app;
		ImageView imgPicked;

		public static Browser_FormImagePicker_Fragment newInstance(INode _node, string _tagName)
		{
			return new Browser_FormImagePicker_Fragment { node = _node, tagName = _tagName };
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle bundle)
		{
			app = (CoreApplication)activity.Application;
			// With no node restored, the view comes from RemoveForMissingNode instead of the
			// layout.
			RestoreNode(app, bundle);
			if (node == null)
				return RemoveForMissingNode();
			fragmentView = inflater.Inflate(Resource.Layout.Browser_FormImagePicker, container, false);
			fragmentView.FindViewById<TextView>(Resource.Id.textTitle).Text = node.Name;
			imgPicked = fragmentView.FindViewById<ImageView>(Resource.Id.imgPicked);
			var btnPickImage = fragmentView.FindViewById<Button>(Resource.Id.btnPickImage);
			btnPickImage.Text = app.Localisation.GetStringWithKey("ChooseImage");
			btnPickImage.Click += (sender, e) =>
				{
					// The list hands the picker's result back to the picker it names.
					var list = (CoreListFragment)activity.SupportFragmentManager.FindFragmentByTag("list");
					list.activeFormImagePickerFragmentID = node.ID;
					var intent = new Intent(Intent.ActionGetContent);
					intent.SetType("image/*");
					list.StartActivityForResult(intent, PickImageRequest);
				};
			CheckPinning();
			fragmentView.Tag = new Utilities.JavaLangObjectWrapper<FragmentViewTag>(new FragmentViewTag(node, tagName));
			return fragmentView;
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			// Cancelled picks and results without data leave the form value as it was.
			if (requestCode != PickImageRequest || resultCode != (int)Result.Ok || data == null)
				return;
			byte[] image;
			using (var stream = activity.ContentResolver.OpenInputStream(data.Data))
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				image = memory.ToArray();
			}
			// Decoding checks that the bytes are an image; when it fails (null), nothing is
			// stored, so a non-image file never becomes the form value.
			var bitmap = BitmapFactory.DecodeByteArray(image, 0, image.Length);
			if (bitmap == null)
				return;
			// The file's own bytes are encoded, not the decoded bitmap, so the value keeps the
			// file's format.
			app.FormValues[node.ID] = Convert.ToBase64String(image);
			imgPicked.SetImageBitmap(bitmap);
		}
	}
}
