// Stands in for Java.Util.Locale (Mono.Android): the phone's language, here taken from the
// process culture (LANG), written as Java writes it ("fr_CA", "zh_CN_#Hans").
using System.Globalization;

namespace Java.Util
{
    public class Locale
    {
        private readonly string mText;

        private Locale(string aText)
        {
            mText = aText;
        }

        public static Locale Default
        {
            get
            {
                // A phone always has a language: an unnamed (invariant) culture reads as English.
                string lName = CultureInfo.CurrentCulture.Name;
                if (lName.Length == 0)
                    return new Locale("en");

                string[] lParts = lName.Split('-');
                string lCountry = "";
                string lScript = "";
                for (int i = 1; i < lParts.Length; i++)
                {
                    if (lParts[i].Length == 4)
                        lScript = lParts[i];
                    else
                        lCountry = lParts[i];
                }

                string lText = lParts[0];
                if (lCountry.Length > 0 || lScript.Length > 0)
                    lText += "_" + lCountry;
                if (lScript.Length > 0)
                    lText += "_#" + lScript;
                return new Locale(lText);
            }
        }

        public override string ToString()
        {
            return mText;
        }
    }
}
