/*
 * Event action codes. Groups start at explicit numbers and members in between count up by one, so
 * each implicit member's value depends on its position.
 */
namespace Sakura.Modules.Event.Enums
{
	public enum EventAction
	{
		StartedApp = 0,
		StopedApp,
		Exception,
		UpdateFillingSetting,
		UpdateUserSetting,
		UpdateShiftSetting,
		UpdateReserveControlSetting,
		UpdateMaintenanceSetting,
		UpdateAppSetting,
		DeleteAppSetting,
		CreateBackup,
		RestoreBackup,
		CreateAutoBackup,
		/// <summary>
		/// Login is 20 while CreateAutoBackup above is implicitly 12, leaving 13 to 19 unused.
		/// </summary>
		Login = 20,
		FailedLogin,
		Logout,

		OpenShift = 30,
		CloseShift,
		OperationWrittenOff,

		AddUser = 40,
		UpdateUser,
		UpdateUserPassword,
		DeleteUser,

		AddUnit = 50,
		UpdateUnit,
		UpdateUnitState,
		DeleteUnit,

		/// <summary>
		/// AddAsn = 54 directly follows DeleteUnit, which is implicitly 53, so no gap separates
		/// unit and ASN events.
		/// </summary>
		AddAsn = 54,
		UpdateAsn,
		UpdateAsnState,
		UpdateAsnConfig,
		UpdateAsnFuelType,
		UpdateAsnFillingAlgorithm,
		UpdateReasonTransferToRepair = 60,
		UpdateAsnLastExternalOperationNumber,
		
		/// <summary>
		/// AddEntity = 63 skips 62, since UpdateAsnLastExternalOperationNumber is implicitly 61.
		/// </summary>
		AddEntity = 63,
		UpdateEntity,
		DeleteEntity,
		UpdateEntityMeta,

		AddFillingDocument = 70,
		UpdateFillingDocument,
		CloseFillingDocument,
		
		/// <summary>
		/// AddVP continues the run as 73; the run ends at UnlinkOperationFromDocument = 77, before
		/// AddPartner = 80.
		/// </summary>
		AddVP,
		UpdateVP,
		CloseVP,

		LinkOperationToDocument,
		UnlinkOperationFromDocument,

		AddPartner = 80,
		UpdatePartner,
		DeletePartner,

		AddContract,
		UpdateContract,
		DeleteContract,

		AddLimit,
		UpdateLimit,
		UpdateLimitState,
		IncreaseLimitVolume,
		DeleteLimit,

		/// <summary>
		/// The run from AddPartner = 80 ends at DeleteLimit = 90; a run longer than its gap would
		/// produce duplicate values, which C# allows without error.
		/// </summary>
		AddTemplateReport = 100,
		UpdateTemplateReport,
		DeleteTemplateReport,

		AddDocumentType = 110,
		UpdateDocumentType,
		DeleteDocumentType,

		AddFuelType = 120,
		UpdateFuelType,
		DeleteFuelType,

		AddDriver = 130,
		UpdateDriver,
		DeleteDriver,

		AddCar = 140,
		UpdateCar,
		DeleteCar,

		AddIntegration = 150,
		UpdateIntegration,
		DeleteIntegration,

		StartIntegration = 160,
		StopIntegration,
		ErrorIntegration,
		SyncItemIntegration,

		AddDashboard = 170,
		UpdateDashboard,
		DeleteDashboard,

		AddInstruction = 180,
		UpdateInstruction,
		DeleteInstruction,

		AddAlarmPriority = 190,
		UpdateAlarmPriority,
		DeleteAlarmPriority,

		InterceptionEntity = 200,
		ReleaseControlEntity,
		DeclineExternalInterceptionEntity,

		/// <summary>
		/// StartAsn is implicitly 203, and the run continues to FromManualMode = 213.
		/// </summary>
		StartAsn,
		StopAsn,
		PauseAsn,
		ContinueAsn,
		ClearErrorAsn,
		SetAsnServiceMode,
		ResetAsnServiceMode,

		SyncSettings,
		ReadSettings,
		ToManualMode,
		FromManualMode,

		AsnChangeState = 230,
		AsnEndFilling,
		AsnEmptyFilling,

		/// <summary>
		/// The explicit 233 equals the value that would follow AsnEmptyFilling = 232 implicitly.
		/// </summary>
		UnitChangeState = 233,
		AsnChangedMetrologyParameter,
		AsnChangeErrorCode,
		EntitySyncSettings,
		EntityChangeMeasurementParameter,
		AsnSyncFilling,

		UnitSyncTime = 250,
		UnitSwitchTransport,

		CleanerTrends = 300,
		CleanerEvents,
		CleanerEntitySignals,
		CleanerAlarms,
		
		MaintenanceDone = 310,
		MaintenanceRejected,
		

		AlarmOn = 320,
		AlarmReturn,
		AlarmOff,
		AlarmAck,

		AddTrendMeta = 350,
		UpdateTrendMeta,
		DeleteTrendMeta,

		AddGlossaryMeta = 360,
		UpdateGlossaryMeta,
		DeleteGlossaryMeta,

		AddGlossaryByMeta = 370,
		UpdateGlossaryByMeta,
		DeleteGlossaryByMeta,

		AddSymbol = 380,
		UpdateSymbol,
		DeleteSymbol
	}
}
