// Stands in for Android.Net.Uri (Mono.Android): an unparsed URI text with its scheme.
namespace Android.Net
{
    public class Uri
    {
        private readonly string mUriString;

        private Uri(string aUriString)
        {
            mUriString = aUriString;
        }

        public static Uri Parse(string aUriString)
        {
            return new Uri(aUriString);
        }

        public static Uri FromParts(string aScheme, string aSsp, string aFragment)
        {
            // Joins the parts unencoded; Android's FromParts percent-encodes ssp and fragment.
            return new Uri(aScheme + ":" + aSsp + (aFragment != null ? "#" + aFragment : ""));
        }

        public string Scheme
        {
            get
            {
                int lColon = mUriString.IndexOf(':');
                return lColon > 0 ? mUriString.Substring(0, lColon) : null;
            }
        }

        public override string ToString()
        {
            return mUriString;
        }
    }
}
