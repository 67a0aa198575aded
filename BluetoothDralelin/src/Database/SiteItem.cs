/*
 * Maps a SQLite table row for a site with an auto-increment key, a name of at most 32 characters
 * and a 4-byte serial. It raises property-change events, and RefreshView re-announces Name so
 * bound views update.
 */
using SQLite;
using Dralelin.Logging;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Bluetooth.Dralelin.Database
{
    [Table("SiteItem")]
    public class SiteItem : INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }
        [MaxLength(32)]
        public string Name { get; set; }
        public byte[] MasterModuleSN { get; set; } = new byte[4];

        public byte[] GetMasterModuleSN()
        {
            // Returns the stored array itself only when it holds exactly 4 bytes; null or any
            // other length yields a new zeroed 4-byte array.
            if (MasterModuleSN != null && MasterModuleSN.Length == 4) { return MasterModuleSN; }
            return new byte[4];
        }

        #region INotifyPropertyChanged

        public void RefreshView()
        {
            OnPropertyChanged(nameof(Name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
