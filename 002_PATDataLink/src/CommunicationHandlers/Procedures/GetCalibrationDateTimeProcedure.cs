using PATDataLink.MessageFrames.SendFrames;
using System;
using System.Linq;

namespace PATDataLink.CommunicationHandlers.Procedures
{
    /// <summary>
    /// Procedure for calibration DateTime reading from device.
    /// </summary>
    class GetCalibrationDateTimeProcedure : GetDateTimeProcedure
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetCalibrationDateTimeProcedure"/> class. 
        /// </summary>
        /// <param name="serialPort">PAT Serial port class which is used for procedure execution.</param>
        internal GetCalibrationDateTimeProcedure(ISerialPort serialPort)
            : base(serialPort )
        {
            // The frame type is the plain GetDateTime one; only the data frame set below makes
            // this a calibration date request.
            _frameHandler = new SendFrameHandler(MessageFrames.FrameType.GetDateTime);
            SendDataFrameBuilder sendFrameBuilder = new SendDataFrameBuilder();
            // Set here, after the base constructor has run.
            _frameHandler.DataFrame = sendFrameBuilder.GetCalibrationDateTimeFrame();
        }
    }
}
