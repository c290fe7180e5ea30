namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Result Event Args of a static request (version, status, adapter, date-time)
	/// </summary>
	public class StaticResultEventArgs : ResultEventArgs {
		public enum StaticResultType {
			Version,
			Status,
			ExternalAdapter,
			DateTime
		}

		private StaticResultType _staticType;

		public StaticResultType StaticType {
			get { return _staticType; }
		}

		/// <summary>
		/// Static requests belong to no measurement, so the base type is always
		/// MeasurementType.Unknown.
		/// </summary>
		public StaticResultEventArgs(StaticResultType staticType)
			: base(CommunicationHandler.MeasurementType.Unknown)
		{
			_staticType = staticType;
		}
	}
}
