namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: превышено максимальное кол-во попыток входа в аккаунт.
	/// </summary>
	public class MaxFailedLoginAttemptsException : SakuraException
	{
	}
}
