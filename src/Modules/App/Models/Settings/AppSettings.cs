using Sakura.Modules.Maintenance.Models;

namespace Sakura.Modules.App.Models.Settings
{
	/// <summary>
	/// The "AppSettings" section of appsettings.json. Connection is the PostgreSQL connection
	/// string; with none the service starts in configuration mode.
	/// </summary>
	public class AppSettings
	{
		public string Connection { get; set; }

		public DatabaseSettings DatabaseSettings { get; set; }

		public FillingSettings FillingSettings { get; set; } = new();

		public ShiftSettings ShiftSettings { get; set; } = new();

		public UserSettings UserSettings { get; set; }

		public ReserveControlSettings ReserveControlSettings { get; set; }

		public AuthSettings AuthSettings { get; set; } = new();

		public MetrologySettings MetrologySettings { get; set; } = new();

		public BackupSettings BackupSettings { get; set; } = new();

		public MaintenanceSettingsModel MaintenanceSettings { get; set; } = new();

		public void SetDatabaseConnectionString(string connectionString)
		{
			Connection = connectionString;
		}
	}

	/// <summary>
	/// Days to keep each journal; 0 keeps everything.
	/// </summary>
	public class DatabaseSettings
	{
		public int DaysToStoreTrends { get; set; }
		public int DaysToStoreEvents { get; set; }
		public int DaysToStoreEntitySignals { get; set; }
		public int DaysToStoreAlarms { get; set; }
	}

	public class FillingSettings
	{
		/// <summary>
		/// 1 - a filling may start only against a limit (unless the ASN is in verification).
		/// </summary>
		public int Mode { get; set; }

		/// <summary>
		/// The document types a filling document may be created for.
		/// </summary>
		public int[] DocumentTypeIds { get; set; }
	}

	public class ShiftSettings
	{
		public int CloseOperatorShiftMode { get; set; }
	}

	public class UserSettings
	{
		public int NumberOfFailedLoginAttempts { get; set; }
		/// <summary>
		/// Minutes.
		/// </summary>
		public int BlockingTime { get; set; }
		/// <summary>
		/// Days.
		/// </summary>
		public int PasswordChangeFrequency { get; set; }
		public ushort MinPasswordLength { get; set; }
		public ushort MaxPasswordLength { get; set; }
		public UserPasswordSymbolTypes[] PasswordSymbolRequired { get; set; }
		public int NumberOfPasswordVersionsStored { get; set; }
	}

	/// <summary>
	/// Key is the token signing key; made once at the first start in normal mode and kept.
	/// </summary>
	public class AuthSettings
	{
		public string Key { get; set; }
	}

	/// <summary>
	/// The metrology library file and the SHA-256 (hex) it must have.
	/// </summary>
	public class MetrologySettings
	{
		public string Library { get; set; }
		public string Hash { get; set; }
	}

	/// <summary>
	/// Where backups are written (relative to the content root), and how often one is made
	/// automatically (zero - never).
	/// </summary>
	public class BackupSettings
	{
		public string Directory { get; set; } = "backups";
		public TimeSpan Period { get; set; }
	}

	public class ReserveControlSettings
	{
		public ReserveControlMode Mode { get; set; }
	}
}
