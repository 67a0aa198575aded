// Stands in for Android.Content.Intent and ActivityFlags (Mono.Android).
using System;
using System.Text;

namespace Android.Content
{
    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        private ActivityFlags mFlags;

        public Intent(string aAction)
        {
            Action = aAction;
        }

        public Intent(string aAction, Android.Net.Uri aUri)
        {
            Action = aAction;
            Data = aUri;
        }

        /// <summary>
        /// Ignores the package context; Android takes the package name from it for the component.
        /// </summary>
        public Intent(Context aPackageContext, Type aType)
        {
            ComponentType = aType;
        }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; private set; }

        public string Scheme
        {
            get { return Data?.Scheme; }
        }

        // The class an explicit intent names (the real Intent keeps a ComponentName).
        internal Type ComponentType { get; }

        public Intent AddFlags(ActivityFlags aFlags)
        {
            mFlags |= aFlags;
            return this;
        }

        public Intent SetData(Android.Net.Uri aData)
        {
            Data = aData;
            return this;
        }

        public override string ToString()
        {
            StringBuilder lText = new StringBuilder("Intent {");
            if (Action != null)
                lText.Append(" act=").Append(Action);
            if (Data != null)
                lText.Append(" dat=").Append(Data);
            if (mFlags != 0)
                lText.Append(" flg=0x").Append(((int)mFlags).ToString("x"));
            // Writes the .NET class name; Android writes the component as package/class.
            if (ComponentType != null)
                lText.Append(" cmp=").Append(ComponentType.FullName);
            return lText.Append(" }").ToString();
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }
}
