namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Unit of a result's value
	/// </summary>
	public enum UnitType {
		/// <summary>
		/// NoUnit is used for unitless values such as power factor and PWM.
		/// </summary>
		A,
		Hz,
		NoUnit,
		V,
		VA,
		W,
		Wh,
		s,
		Ω
	}
}
