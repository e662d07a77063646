namespace Sakura.Core.Unit.Common.Models
{
	///<summary>
	///Источник управления
	///</summary>
	public enum ControlSource : ushort
	{
		/// <summary>
		/// The values match SourceControl member for member, from zero to three.
		/// </summary>
		NO_SOURCE = 0,
		SAKURA = 1,
		PANEL = 2,
		EXTERNAL_SOURCE = 3
	}
}
