namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: Вычислитель не сконфигурирован.
	/// </summary>
	public class UnitNotConfigureException : SakuraException
	{
	}
}
