/*
 * Event data for a procedure's results: the measurement type fixed at construction, plus a Result
 * list that starts empty and is filled by the procedure or replaced through the setter.
 */
using System;
using System.Collections.Generic;

namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Result Event Args
	/// </summary>
	public class ResultEventArgs : EventArgs {
		private CommunicationHandler.MeasurementType _type;
		private List<Result> _parameters;

		public CommunicationHandler.MeasurementType Type {
			get { return _type; }
		}

		public List<Result> Parameters {
			get { return _parameters; }
			set { _parameters = value; }
		}

		public ResultEventArgs(CommunicationHandler.MeasurementType type)
		{
			_type = type;
			_parameters = new List<Result>();
		}
	}
}
