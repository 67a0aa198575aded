/*
 * Four item states, implicitly numbered 0 to 3, starting from Default.
 */
namespace Bluetooth.Dralelin
{
    public enum ItemStateEnum
    {
        Default,
        IsNew,
        IsDirty,
        IsToBeDeleted,
    }
}
