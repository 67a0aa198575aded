// Stands in for the phone's NFC (Plugin.NFC): a tag that was read.
namespace Plugin.NFC
{
    public interface ITagInfo
    {
        NFCNdefRecord[] Records { get; }
    }

    internal class TagInfo : ITagInfo
    {
        public TagInfo(NFCNdefRecord[] aRecords)
        {
            Records = aRecords;
        }

        public NFCNdefRecord[] Records { get; }
    }
}
