namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Type of a result's value
	/// </summary>
	public enum ResultType {
		/// <summary>
		/// Tells consumers which runtime type to cast Result.Value to.
		/// </summary>
		Bool,
		DateTime,
		ErrorType,
		Float,
		Int,
		MeasurementType,
		MeterMode,
		String,
		Time
	}
}
