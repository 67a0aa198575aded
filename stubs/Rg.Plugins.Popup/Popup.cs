// Stands in for Rg.Plugins.Popup's Popup class (platform start-up of the popups).
namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>Android activity hand-over; nothing to do here.</summary>
        public static void Init(object aContext)
        {
        }
    }
}
