/*
 * A ScrollView that reports each scroll position change to one optional listener. OnScrollChanged
 * lets the base class update first, then forwards the new and old offsets with the view itself.
 * setOnScrollViewListener replaces any earlier listener, and null turns reporting off.
 */
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Core
{
    public class EndlessScrollView : ScrollView
    {

        //
        // Constructors
        //
        public EndlessScrollView(Context context) : base(context)
        {
        }

        //New methods
        public interface ScrollViewListener
        {
            void OnScrollChanged(EndlessScrollView v, int l, int t, int oldl, int oldt);
        }

        private ScrollViewListener scrollViewListener;


        public EndlessScrollView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        public EndlessScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void setOnScrollViewListener(ScrollViewListener scrollViewListener)
        {
            this.scrollViewListener = scrollViewListener;
        }

        protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            base.OnScrollChanged(l, t, oldl, oldt);

            if (scrollViewListener != null)
            {
                scrollViewListener.OnScrollChanged(this, l, t, oldl, oldt);
            }

        }


    }
}
