namespace Sakura.Core.Exceptions
{
    /// <summary>
    /// Исключение: Хэш переданной библиотеки не совпадает с текущим.
    /// </summary>
    public class MetrologyLibraryIncorrectHashException : SakuraException   
    { }

}
