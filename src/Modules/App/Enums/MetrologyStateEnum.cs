/*
 * Metrology check results; Ok = 0, so default(MetrologyStateEnum) means Ok.
 */
namespace Sakura.Modules.App.Enums
{
    public enum MetrologyStateEnum
    {
        Ok = 0,
        LibraryNotFound,
        LibraryIncorrectHash
    }
}
