namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение если в БД существует запись имеющая внешний ключ с таблицей.
	/// </summary>
	public class ExistLinkedDataException : SakuraException
	{
	}
}
