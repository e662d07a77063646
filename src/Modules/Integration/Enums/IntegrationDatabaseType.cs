namespace Sakura.Modules.Integration.Enums
{
	public enum IntegrationDatabaseType
	{
		/// <summary>
		/// PostgreSql is the only member, so it is also the default, zero.
		/// </summary>
		PostgreSql
	}
}
