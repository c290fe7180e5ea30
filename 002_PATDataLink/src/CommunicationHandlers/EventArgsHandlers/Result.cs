/*
 * Holds one reported value with its Parameter name, value type and unit. Only Value can change
 * after construction, and it is untyped, so readers use Type to know how to cast it.
 */
namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// One value reported by a procedure
	/// </summary>
	public class Result {
		private Parameter _id;
		private ResultType _type;
		private UnitType _unit;
		private object _value;

		public Parameter Id {
			get { return _id; }
		}

		public ResultType Type {
			get { return _type; }
		}

		public UnitType Unit {
			get { return _unit; }
		}

		public object Value {
			get { return _value; }
			set { _value = value; }
		}

		public Result(Parameter id, ResultType type, UnitType unit, object value)
		{
			_id = id;
			_type = type;
			_unit = unit;
			_value = value;
		}
	}
}
