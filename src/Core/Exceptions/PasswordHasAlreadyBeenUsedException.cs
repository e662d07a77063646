/*
 * Member-less SakuraException subtype with no message of its own.
 */
namespace Sakura.Core.Exceptions
{
    public class PasswordHasAlreadyBeenUsedException: SakuraException
    { }
}
