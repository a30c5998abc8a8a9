// Made by Resources/make-designer.sh from aapt's R.java: the app's resource ids.
[assembly: global::Android.Runtime.ResourceDesignerAttribute("Core.Resource", IsApplication = true)]

namespace Core
{
	public partial class Resource
	{
		public partial class Animation
		{
			public const int AnimationBeat = 2130968576;
			public const int trans_right_in = 2130968577;
			public const int trans_right_out = 2130968578;
		}
		public partial class Color
		{
			public const int light_gray_1 = 2131099652;
			public const int light_gray_3 = 2131099653;
			public const int primary = 2131099648;
			public const int primaryDark = 2131099649;
			public const int primaryTextColor = 2131099650;
			public const int primaryTextColorDark = 2131099651;
		}
		public partial class Drawable
		{
			public const int banner_brownblue_animated = 2130837504;
			public const int banner_orangegreen_animated = 2130837505;
			public const int banner_redgray_animated = 2130837506;
			public const int banner_white_animated = 2130837507;
			public const int banner_yellowpurple_animated = 2130837508;
			public const int BlueActionButton_Rounded = 2130837509;
			public const int GreyActionButton_Rounded = 2130837510;
		}
		public partial class Id
		{
			public const int Layout_DetailsNode_ListView_Node_FlowLayout = 2131230781;
			public const int Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToBottom = 2131230725;
			public const int Layout_DetailsNode_ListView_Node_RelativeLayout_PinnedToTop = 2131230722;
			public const int Layout_DetailsNode_ListView_Node_ScrollView = 2131230780;
			public const int SwipeRefreshLayout = 2131230723;
			public const int btnActivateNow = 2131230720;
			public const int btnFormControlButton = 2131230730;
			public const int btnPickImage = 2131230733;
			public const int chkOption = 2131230747;
			public const int customBucketBar_btnPurchase = 2131230777;
			public const int customBucketBar_layout = 2131230773;
			public const int customBucketBar_lblCount = 2131230776;
			public const int customBucketBar_txtTitle = 2131230774;
			public const int customBucketBar_txtValue = 2131230775;
			public const int disabledBucketBar_btnMoreInfo = 2131230779;
			public const int disabledBucketBar_lblCount = 2131230778;
			public const int drawer_layout = 2131230721;
			public const int drawer_list = 2131230726;
			public const int editText = 2131230770;
			public const int editTextDateDialog = 2131230728;
			public const int editTextTimeDialog = 2131230753;
			public const int imageEl_image = 2131230737;
			public const int imgClearDate = 2131230729;
			public const int imgClearTime = 2131230754;
			public const int imgFull = 2131230772;
			public const int imgPicked = 2131230732;
			public const int imgVoucherCode = 2131230756;
			public const int img_animated_browser_ticket = 2131230762;
			public const int img_browser_ticket_photo_id = 2131230765;
			public const int layoutBrowserOrderableOption = 2131230748;
			public const int layoutContent = 2131230740;
			public const int layoutDrawer = 2131230743;
			public const int layoutExpired = 2131230757;
			public const int layoutMediaSection_1 = 2131230751;
			public const int layoutRow = 2131230749;
			public const int layoutVoucherImageHost = 2131230755;
			public const int layout_animated = 2131230761;
			public const int layout_expired = 2131230766;
			public const int layout_width = 2131230739;
			public const int linear_voucher_wrapper = 2131230760;
			public const int linkEl_button = 2131230738;
			public const int list_container = 2131230724;
			public const int progressValidator = 2131230771;
			public const int scrollView1 = 2131230793;
			public const int spinnerFormListBox = 2131230734;
			public const int spinnerFormSecureWalletPicker = 2131230769;
			public const int spinnerOuter = 2131230782;
			public const int textTitle = 2131230731;
			public const int text_browsertimedialog_content = 2131230752;
			public const int text_expired = 2131230768;
			public const int text_expired_ar = 2131230767;
			public const int text_node_name = 2131230792;
			public const int text_ticket_code = 2131230763;
			public const int text_ticket_time = 2131230764;
			public const int titleText = 2131230727;
			public const int toggleButton = 2131230736;
			public const int toggleEl_icon = 2131230735;
			public const int tvCountdownDays = 2131230784;
			public const int tvCountdownDaysLabel = 2131230783;
			public const int tvCountdownExpiry = 2131230791;
			public const int tvCountdownHours = 2131230786;
			public const int tvCountdownHoursLabel = 2131230785;
			public const int tvCountdownMinutes = 2131230788;
			public const int tvCountdownMinutesLabel = 2131230787;
			public const int tvCountdownSeconds = 2131230790;
			public const int tvCountdownSecondsLabel = 2131230789;
			public const int txtBrowserLabel = 2131230742;
			public const int txtBrowserLabelAuto = 2131230741;
			public const int txtCheckName = 2131230746;
			public const int txtExpired = 2131230759;
			public const int txtExpiredAR = 2131230758;
			public const int txtNodeDesc = 2131230745;
			public const int txtNodeName = 2131230744;
			public const int txtSectionName = 2131230750;
		}
		public partial class Layout
		{
			public const int browser_activate_ticket_fragment = 2130903040;
			public const int browser_activity = 2130903041;
			public const int Browser_DatePicker_Fragment_Cell = 2130903042;
			public const int Browser_FormButton_Fragment_Cell = 2130903043;
			public const int Browser_FormImagePicker = 2130903044;
			public const int Browser_FormListBox_Fragment_Cell = 2130903045;
			public const int browser_formrow_spinner_listitem = 2130903046;
			public const int Browser_FormToggle = 2130903047;
			public const int Browser_GeoTagImage = 2130903048;
			public const int Browser_Image = 2130903049;
			public const int Browser_Label = 2130903050;
			public const int Browser_NavigationDrawer = 2130903051;
			public const int Browser_Node = 2130903052;
			public const int browser_orderable_checkboxoption_1 = 2130903053;
			public const int browser_orderable_option = 2130903054;
			public const int Browser_Row = 2130903055;
			public const int browser_sectionheader_1 = 2130903056;
			public const int browser_timepicker = 2130903057;
			public const int browser_voucher_barcode_fragment = 2130903058;
			public const int Custom_Spinner_Row = 2130903059;
			public const int element_voucher_flash_pass = 2130903060;
			public const int FormSecureWalletPicker = 2130903061;
			public const int FormTextBox = 2130903062;
			public const int image_activity = 2130903063;
			public const int Layout_Browser_CustomBucketBar = 2130903064;
			public const int Layout_Browser_CustomDisabledBucketBar = 2130903065;
			public const int Layout_Browser_List = 2130903066;
			public const int NodeVoucherCountdown = 2130903067;
			public const int NodeVoucherCountdown2 = 2130903068;
			public const int pager_content = 2130903069;
			public const int row_fragments = 2130903070;
		}
		public partial class Raw
		{
			public const int cash_till_sound = 2131034112;
		}
		public partial class Style
		{
			public const int ThemeView = 2131165184;
		}
	}
}
