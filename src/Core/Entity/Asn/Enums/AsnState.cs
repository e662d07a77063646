namespace Sakura.Core.Entity.Asn.Enums
{
	///<summary>
	/// Состояние АСН
	///</summary>
	public enum AsnState : ushort
	{
		///<summary>
		/// Останов
		///</summary>
		Stop = 0x0001,

		///<summary>
		/// Подготовка к наливу
		///</summary>
		FillingAllowed = 0x0002,

		///<summary>
		/// Подготовка к наливу
		///</summary>
		FillingAllowedReady = 0x0003,

		///<summary>
		/// Налив продукта
		///</summary>
		Filling = 0x0004,

		///<summary>
		/// Ожидание после останова
		///</summary>
		WaitAfterStop = 0x0005,

		///<summary>
		/// Ожидание подтверждения останова
		///</summary>
		FinishWaitConfirm = 0x0006,

		///<summary>
		/// Завершение налива
		///</summary>
		Finish = 0x0007,

		///<summary>
		/// Пауза
		///</summary>
		Interrupt = 0x000A,

		///<summary>
		/// Готовность к возобновлению
		///</summary>
		WillContinue = 0x000B,

		///<summary>
		/// Продолжить нельзя
		///</summary>
		CanNotContinue = 0x000C,
		
		// Состояния - ошибки
		
		///<summary>
		/// Блокировка
		///</summary>
		EmBlock = 0x0028,

		///<summary>
		/// Блокировка, можно сбросить
		///</summary>
		EmBlockCanReset = 0x0029,
		

		///<summary>
		/// Запрещено
		///</summary>
		Disabled = 0x0000,

		///<summary>
		/// Режим регистраци
		///</summary>
		ServiceMode = 0x0032
	}
}
