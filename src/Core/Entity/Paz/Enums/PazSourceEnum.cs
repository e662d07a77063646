namespace Sakura.Core.Entity.Paz.Enums
{
	///<summary>
	/// Источник управления ПАЗ
	///</summary>
	public enum PazSourceEnum
	{
		///<summary>
		/// Нет источника
		///</summary>
		NoSource,

		///<summary>
		/// От Сакуры
		///</summary>
		Sakura,

		///<summary>
		/// От РЦУ
		///</summary>
		Rcu
	}
}
