/*
 * Names each value a procedure reports in a Result. Members are grouped by a prefix naming the
 * measurement or request, such as RPE_ or Version_, followed by the quantity. Because no member
 * sets a value, values follow declaration order from zero, so inserting a member renumbers every
 * later one.
 */
namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Names of the reported results
	/// </summary>
	public enum Parameter {
		DataBytes,
		DateTime,
		Time,

		HV_UMax,
		HV_U,
		HV_I,
		HV_ULN,
		HV_UPRI,
		HV_PWM,

		IDELTA_IDELTA,
		IDELTA_U,

		IEC_IEC,
		IEC_UIEC,
		IEC_ULN,
		IEC_Step,
		IEC_Delay,

		IPE_IPE,
		IPE_U,

		ISUB_ISUB,
		ISUB_U,

		IT_IT,

		MeterMode_NewMeterMode,

		MonitorMode_ULN,
		MonitorMode_UNPE,
		MonitorMode_f,

		POWER_E,
		POWER_P,
		POWER_I,
		POWER_U,
		POWER_PF,
		POWER_S,

		RCD_StatusError,
		RCD_REUncorrected,
		RCD_IA,
		RCD_TA,

		RCDIEC_StatusError,
		RCDIEC_REUncorrected,
		RCDIEC_IA,
		RCDIEC_TA,

		RISO_RISO,
		RISO_UISO,
		RISO_IISO,

		RLN_RLN,
		RLN_U,
		RLN_I,

		RPE_RPE,
		RPE_U,
		RPE_I,

		Status_IsNewMeasurementAvailable,
		Status_MeterMode,
		Status_MeasurementType,
		Status_ProcessStatus,
		Status_ErrorNumber,

		Update_Progress,

		Version_MeterName,
		Version_PATNumber,
		Version_SerialNumber,
		Version_Firmware,
		Version_Beta,
		Version_Software,
		Version_PCB
	}
}
