namespace Sakura.Core.Unit.Common.Transport
{
    /// <summary>
    /// Values are explicit from zero. NoConnect is zero, so an uninitialised value reads as
    /// NoConnect, not Disconnect.
    /// </summary>
    public enum TransportState
    {
        ///<summary>
        /// Транспорт не был создан
        ///</summary>
        NoConnect = 0,

        ///<summary>
        /// Подключение 
        ///</summary>
        Connecting = 1,

        ///<summary>
        /// Отключено
        ///</summary>
        Disconnect = 2,

        ///<summary>
        /// Работает
        ///</summary>
        Work = 3,
        
        ///<summary>
        /// Ошибка соединения
        ///</summary>
        ErrorConnect = 4
    }
}
