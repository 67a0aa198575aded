/*
 * Lists five ways a door unlock can be triggered, implicitly numbered 0 to 4.
 */
namespace Bluetooth.Dralelin
{
    public enum DoorUnlockingTriggerType
    {
        Touch,
        NFC,
        Automatic,
        Biometric,
        Voice
    }
}
