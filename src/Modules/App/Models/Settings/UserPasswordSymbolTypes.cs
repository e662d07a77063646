/*
 * Password character classes, numbered 0 to 3 from UpperLetter to Special.
 */
namespace Sakura.Modules.App.Models.Settings
{
	public enum UserPasswordSymbolTypes
	{
		UpperLetter = 0,
		LowerLetter,
		Digit,
		Special
	}
}
