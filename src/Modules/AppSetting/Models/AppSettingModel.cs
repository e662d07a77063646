namespace Sakura.Modules.AppSetting.Models
{
	/// <summary>
	/// A named value of the application, looked up by code and resource.
	/// </summary>
	public class AppSettingModel
	{
		public int Id { get; set; }
		public string Code { get; set; }
		public string Resource { get; set; }
		public string Value { get; set; }
	}
}
