/*
 * Specializes the single-shot measurement procedure for RLN settings, handing them to the base and
 * keeping them as its settings.
 */
using PATDataLink.CommunicationHandlers.ProcedureSettings;

namespace PATDataLink.CommunicationHandlers.Procedures
{
  internal class RLNProcedure : SingleProcedure
  {
    #region Constructors
    public RLNProcedure(ISerialPort serialPort, RLNSettings settings)
      : base(serialPort, settings)
    {
      _settings = settings;
    }
    #endregion // Constructors
  }
}
