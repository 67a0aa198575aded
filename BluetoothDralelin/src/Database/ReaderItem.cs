using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Bluetooth.Dralelin.Resources;
using Plugin.Fingerprint.Abstractions;
using SQLite;
using Xamarin.Forms;

namespace Bluetooth.Dralelin.Database
{
    /// <summary>
    /// One Bluetooth reader. The table name is the class name, as SiteDatabase looks tables up by
    /// type name. Equality is by reference: the site page finds, swaps and removes the very
    /// instances it shows.
    /// </summary>
    [Table("ReaderItem")]
    public class ReaderItem : INotifyPropertyChanged
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        /// <summary>
        /// Id of the Bluetooth device that advertised this reader.
        /// </summary>
        public Guid DeviceID { get; set; }

        public byte[] MasterModuleSN { get; set; } = new byte[4];
        public byte[] ModuleSN { get; set; } = new byte[4];
        public byte[] ReaderSN { get; set; } = new byte[4];

        // Special "not found value", as in DoorItem
        public byte ObjectID { get; set; } = 0xff;
        public UInt16 ObjectType { get; set; }

        [MaxLength(32)]
        public string Name { get; set; }
        [MaxLength(32)]
        public string ReaderPartitionName { get; set; }

        public int MinimumRssiQuality { get; set; }
        public int NFCMinimumRssiQuality { get; set; }

        /// <summary>
        /// A DoorUnlockingTriggerType value: 0 Touch, 1 NFC, 2 Automatic, 3 Biometric, 4 Voice.
        /// </summary>
        public int UnlockingTriggerType { get; set; }

        /// <summary>
        /// The Plugin.Fingerprint AuthenticationType chosen with the Biometric trigger.
        /// </summary>
        public int BiometricAuthenticationType { get; set; }

        public bool Pinned { get; set; }
        public int Position { get; set; }

        public bool PairingEnabled { get; set; }
        public int PairingRetries { get; set; }

        /// <summary>
        /// Always returns four bytes: a missing or wrong-length stored value gives a new zeroed
        /// array, never null.
        /// </summary>
        public byte[] GetMasterModuleSN()
        {
            if ((MasterModuleSN != null) && (MasterModuleSN.Length == 4))
                return MasterModuleSN;
            else
                return new byte[4];
        }

        public byte[] GetModuleSN()
        {
            if ((ModuleSN != null) && (ModuleSN.Length == 4))
                return ModuleSN;
            else
                return new byte[4];
        }

        public byte[] GetReaderSN()
        {
            if ((ReaderSN != null) && (ReaderSN.Length == 4))
                return ReaderSN;
            else
                return new byte[4];
        }

        #region Not stored

        public EntityTypeEnum EntityType
        {
            get { return (EntityTypeEnum)ObjectType; }
        }

        /// <summary>
        /// The door this reader belongs to: same module serial and object ID.
        /// </summary>
        private DoorItem Door
        {
            get
            {
                return App.Database?.DoorItemList?.FirstOrDefault(i => i.GetModuleSN().SequenceEqual(GetModuleSN()) && i.ObjectID == ObjectID);
            }
        }

        public string DoorName
        {
            get
            {
                DoorItem door = Door;
                if (door != null && !string.IsNullOrEmpty(door.Name))
                {
                    return door.Name;
                }
                return AppResources.Door;
            }
        }

        /// <summary>
        /// Shown only when the door has a reader on both sides (neither serial all zero).
        /// </summary>
        public bool PartitionNameIsVisible
        {
            get
            {
                DoorItem door = Door;
                if (door != null)
                {
                    byte[] emptySN = new byte[4];
                    return !door.GetReaderSNSideA().SequenceEqual(emptySN) && !door.GetReaderSNSideB().SequenceEqual(emptySN);
                }
                return false;
            }
        }

        /// <summary>
        /// The partition of the door side this reader is on; an unnamed side is "Outside".
        /// </summary>
        public string PartitionName
        {
            get
            {
                DoorItem door = Door;
                if (door != null)
                {
                    if (door.GetReaderSNSideA().SequenceEqual(GetReaderSN()))
                    {
                        return !string.IsNullOrEmpty(door.PartitionNameA) ? door.PartitionNameA : AppResources.Outside;
                    }
                    else if (door.GetReaderSNSideB().SequenceEqual(GetReaderSN()))
                    {
                        return !string.IsNullOrEmpty(door.PartitionNameB) ? door.PartitionNameB : AppResources.Outside;
                    }
                }
                return ReaderPartitionName;
            }
        }

        public string PinnedImage
        {
            get { return Pinned ? "pin.png" : "unpin.png"; }
        }

        public string UnlockingTriggerTypeImage
        {
            get
            {
                switch ((DoorUnlockingTriggerType)UnlockingTriggerType)
                {
                    case DoorUnlockingTriggerType.NFC:
                        return "nfcscan.png";
                    case DoorUnlockingTriggerType.Automatic:
                        return "auto.png";
                    case DoorUnlockingTriggerType.Biometric:
                        if ((AuthenticationType)BiometricAuthenticationType == AuthenticationType.Face)
                            return "facial.png";
                        else
                            return "fingerprint.png";
                    case DoorUnlockingTriggerType.Voice:
                        return "voice.png";
                    default:
                        return "touch.png";
                }
            }
        }

        private ICommand mDragStartingCommand;
        private ICommand mDropCommand;

        /// <summary>
        /// Tells the site page which reader (by ID) is being dragged.
        /// </summary>
        public ICommand DragStartingCommand
        {
            get
            {
                if (mDragStartingCommand == null)
                {
                    mDragStartingCommand = new Command<int>((aReaderID) => MessagingCenter.Send<ReaderItem, int>(this, "DragReader", aReaderID));
                }
                return mDragStartingCommand;
            }
        }

        /// <summary>
        /// Tells the site page which reader (by ID) the dragged one was dropped on.
        /// </summary>
        public ICommand DropCommand
        {
            get
            {
                if (mDropCommand == null)
                {
                    mDropCommand = new Command<int>((aReaderID) => MessagingCenter.Send<ReaderItem, int>(this, "DropReader", aReaderID));
                }
                return mDropCommand;
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// Raises a change for every shown value, so bound views redraw the reader.
        /// </summary>
        public void RefreshView()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Pinned));
            OnPropertyChanged(nameof(PinnedImage));
            OnPropertyChanged(nameof(Position));
            OnPropertyChanged(nameof(DoorName));
            OnPropertyChanged(nameof(PartitionName));
            OnPropertyChanged(nameof(PartitionNameIsVisible));
            OnPropertyChanged(nameof(UnlockingTriggerTypeImage));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
