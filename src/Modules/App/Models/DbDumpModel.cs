namespace Sakura.Modules.App.Models
{
	/// <summary>
	/// A backup: a pg_dump archive of the program's database (of the named tables, or all of it
	/// when none are named).
	/// </summary>
	public class DbDumpModel
	{
		public int Id { get; set; }
		public DateTimeOffset Created { get; set; }
		public string Path { get; set; }
		public string[] Tables { get; set; }
	}
}
