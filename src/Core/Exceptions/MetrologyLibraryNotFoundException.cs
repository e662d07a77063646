namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: библиотека метролога не найдена.
	/// </summary>
	public class MetrologyLibraryNotFoundException : SakuraException
	{
	}
}
