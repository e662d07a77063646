namespace Sakura.Core.Entity.Paz.Enums
{
	///<summary>
	/// Комманды управления ПАЗ от БУЗ
	///</summary>
	public enum PazCommandEnum : int
	{
		///<summary>
		/// Нет команд
		///</summary>
		NoCommand  = 0,

		///<summary>
		/// Разблокировать
		///</summary>
		ClearBlock = 1,
		
		///<summary>
		/// ПАЗ в режим ручного управления
		///</summary>
		ToManual = 50,
		
		///<summary>
		/// ПАЗ вывести из режима ручного управления
		///</summary>
		FromManual = 51
	}
}
