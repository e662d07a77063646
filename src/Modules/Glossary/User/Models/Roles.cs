/*
 * Role names as string constants plus a UserRole enum; StringEnumConverter makes Newtonsoft.Json
 * write UserRole by name, such as Operator, rather than as 0.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Sakura.Modules.Glossary.User.Models
{
	public static class Roles
	{
		public const string OPERATOR = "Operator";
		public const string STOREKEEPER = "Storekeeper";
		public const string WITNESS = "Witness";
		public const string ADMINISTRATOR = "Administrator";
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum UserRole
	{
		Operator = 0,
		Storekeeper,
		Witness,
		Administrator
	}
}
