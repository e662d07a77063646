namespace Sakura.Core.Entity.Paz.Enums
{
	///<summary>
	/// Состояния ПАЗ от БУЗ
	///</summary>
	public enum PazStateEnum : int
	{
		///<summary>
		/// ПАЗ в рабочем режиме
		///</summary>
		Work  = 0,
		///<summary>
		/// Блокировка ПАЗ
		///</summary>
		Block = 1,
		
		///<summary>
		/// Режим ручного управления ПАЗ
		///</summary>
		Manual = 50
	}
}
