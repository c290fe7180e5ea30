/*
 * Base for per-measurement settings objects. Each derived settings class passes its measurement
 * type to this constructor, and the library reads or changes that type through the internal
 * MeasurementType property.
 */
using PATDataLink.CommunicationHandlers;

namespace PATDataLink.CommunicationHandlers.ProcedureSettings
{
    /// <summary>
    /// Measurement parameters must inherit from this base class
    /// </summary>
    public class MeasurementSettings
    {
        // Select measurement.
        private CommunicationHandler.MeasurementType _measurementType;
        internal CommunicationHandler.MeasurementType MeasurementType
        {
            set { _measurementType = value; }
            get { return _measurementType; }
        }

        public MeasurementSettings(CommunicationHandler.MeasurementType type)
        {
            _measurementType = type;
        }
    }
}
