using Android.Content;
using Android.Widget;

namespace SolreTor
{
    /// <summary>A label drawn by an Android TextView, whose font SetCustomFont loads from the assets.</summary>
    public partial class MauiLabel
    {
        readonly Context context;
        readonly TextView mainTextView;

        public MauiLabel(Context context)
        {
            this.context = context;
            mainTextView = new TextView(context);
        }
    }
}
