/*
 * Maps reader status names to values that fit in one byte: 0x00 through 0x1F run without gaps, and
 * 0xFF marks an unknown status.
 */
namespace Bluetooth.Dralelin 
{
	public enum ReaderStatusEnum
	{
		READER_WAITING_CODE             = 0x00,
		READER_DOOR_LOCK                = 0x01,
		READER_DOOR_UNLOCK              = 0x02,
		READER_ACCESS_GRANTED           = 0x03,
		READER_ACCESS_DENIED            = 0x04,
		READER_ACCESS_REX               = 0x05,
		READER_ACCESS_REX_DENIED        = 0x06,
		READER_UNKNOWN_FORMAT   	    = 0x07,
		READER_DOOR_FORCED              = 0x08,
		READER_DOOR_OPEN_PRE_ALARM      = 0x09,
		READER_DOOR_OPEN_ALARM          = 0x0A,
		READER_DOOR_ARMING              = 0x0B,
		READER_DOOR_ARMED               = 0x0C,
		READER_DOOR_ALARM_STEADY        = 0x0D,
		READER_DOOR_PRE_ARMING          = 0x0E,
		READER_DOOR_ENTRY               = 0x0F,
		READER_DOOR_FIRE                = 0x10,
		READER_ACCESS_DISABLE           = 0x11,
		READER_DOOR_ALARM_SILENT        = 0x12,
		READER_LEARN_MODE               = 0x13,
		READER_LEARN_ADD                = 0x14,
		READER_LEARN_DEL                = 0x15,
		READER_DOOR_FIRE_PULL           = 0x16,
		READER_DOOR_PULL                = 0x17,
		READER_DISABLE                  = 0x18,
		READER_LOST_COM_BEEP            = 0x19,
		READER_LOST_COM_SILENT          = 0x1A,
		READER_FAIL_BEEP                = 0x1B,
		READER_TAG_DETECT               = 0x1C,
        READER_DOOR_LOCKDOWN			= 0x1D,
		READER_DOOR_LOCKDOWN_ACK        = 0x1E,
		READER_DESFIRE_COMPROMISED		= 0x1F,  
		/// <summary>
		/// 0xFF lies outside the gap-free range, so casting an unlisted number such as 0x20 gives
		/// an unnamed enum value, not READER_UNKNOWN_STATUS.
		/// </summary>
		READER_UNKNOWN_STATUS           = 0xFF,
	};
}
