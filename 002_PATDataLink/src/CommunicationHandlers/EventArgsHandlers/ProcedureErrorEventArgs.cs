/*
 * Defines the payload carried by procedure error events: a flat ProcedureErrorType enumeration and
 * a settable procedure state. The enumeration covers meter internal faults, monitor start-test
 * faults, serial communication faults, procedure failures, RCD and RCD IEC measurement and check
 * errors, and update failures. Public callers pass a ProcedureErrorType directly. The internal
 * constructors translate a source-specific enum by prefixing its member name with InternalError_,
 * MonitorError_, RCD_, RCDIEC_ or ComError_ and looking that name up here, falling back to Unknown
 * when nothing matches. Every constructor starts the procedure state at Unknown.
 */
using System;
using PATDataLink.CommunicationHandlers.Procedures;

namespace PATDataLink.CommunicationHandlers.EventArgsHandlers {
	/// <summary>
	/// Procedure Error Event Args
	/// </summary>
	public class ProcedureErrorEventArgs : EventArgs {
		/// <summary>
		/// Members take implicit sequential values starting at NoErrors = 0, so inserting or
		/// reordering members renumbers all later ones. The internal constructors match by name, so
		/// renaming a member built from a source enum's name makes that source value map to Unknown
		/// instead.
		/// </summary>
		public enum ProcedureErrorType {
			NoErrors,
			Unknown,
		
			// Meter Internal Error arguments
			InternalError_VoltageOnTerminals,
			InternalError_Fuse200mAIsDamaged,
			InternalError_Fuse16AIsDamaged,
			InternalError_RPEIsOverheated,
			InternalError_RPEIsNotProperlyConnected,
			InternalError_PECurrentDetected,
			InternalError_E1CriticalError_ServiceRequired,
			InternalError_E2CriticalError_ServiceRequired,

            // Meter Monitor Error arguments
			MonitorError_START_TEST_INVALID,
			MonitorError_START_TEST_ULN_INVALID,
			MonitorError_START_TEST_F_INVALID,
			MonitorError_START_TEST_UNPE_INVALID,
			MonitorError_START_TEST_IPE_INVALID,
            MonitorError_START_TEST_COEFS_CRC_INVALID,
			
			// Errors related to serial port communication
			ComError_CRCIsNotCorrect,
			ComError_MeterIsNotResponding,
			ComError_SerialPortError,
			ComError_SerialPortCouldNotBeOpened,
            ComError_SendingError,
			
			// Procedure Errors
			ProcedureAborted,
			ProcedureInterrupted,
			MeasurementParametersCouldNotBeSet,
			MeterModeCouldNotBeChanged,
			MeasurementCouldNotBeStarted,
			MeasurementCouldNotBeProperlyFinsihed,
			MeasurementCouldNotBeProperlyAborted,
            ProcedureNotRecognized,
            DefualtMeterModeCouldNotBeAquired,
            NoResultsAvailable,
			
			// RCD Errors related
			RCD_E00_MeasurementError,  
			RCD_E01_Aborted,		   
			RCD_E02_Overheated,	    
			RCD_E03_ServiceRequired,	
			RCD_E04_ServiceRequired,	
			RCD_E05_MeasurementErrorUbRe ,
            RCD_E06_MeasurementErrorUbRe ,
            RCD_E07_MeasurementErrorUbRe,
            RCD_E08_MeasurementErrorUbRe ,
            RCD_E09_MeasurementErrorUbRe,
            RCD_E05_MeasurementErrorIaTa,
            RCD_E06_MeasurementErrorIaTa,
            RCD_E07_MeasurementErrorIaTa,
            RCD_E08_MeasurementErrorIaTa ,
            RCD_E09_MeasurementErrorIaTa ,
			RCD_E10_MeasurementError ,	
			RCD_E11_MeasurementError ,	
			RCD_E12_MeasurementError ,	
			RCD_E13_MeasurementError ,	
			RCD_E14_MeasurementError,
			RCD_NoErrors ,               
            RCD_Timeout,
            /// <summary>
            /// Repeats the RCD_ block member for member under the RCDIEC_ prefix, which the
            /// RCDIECProcedure constructors build.
            /// </summary>
            RCDIEC_E00_MeasurementError,  
			RCDIEC_E01_Aborted,		   
			RCDIEC_E02_Overheated,	    
			RCDIEC_E03_ServiceRequired,	
			RCDIEC_E04_ServiceRequired,	
			RCDIEC_E05_MeasurementErrorUbRe ,
			RCDIEC_E06_MeasurementErrorUbRe ,
			RCDIEC_E07_MeasurementErrorUbRe,
            RCDIEC_E08_MeasurementErrorUbRe ,
            RCDIEC_E09_MeasurementErrorUbRe,
			RCDIEC_E05_MeasurementErrorIaTa,
			RCDIEC_E06_MeasurementErrorIaTa,
			RCDIEC_E07_MeasurementErrorIaTa,
           RCDIEC_E08_MeasurementErrorIaTa ,
           RCDIEC_E09_MeasurementErrorIaTa ,
			RCDIEC_E10_MeasurementError ,	
			RCDIEC_E11_MeasurementError ,	
			RCDIEC_E12_MeasurementError ,	
			RCDIEC_E13_MeasurementError ,	
			RCDIEC_E14_MeasurementError,
			RCDIEC_NoErrors ,               
            RCDIEC_Timeout,
			
			/// <summary>
			/// For each member RCDParser.ParseRCDInitError returns, the number in the name equals
			/// the check byte that selects it there.
			/// </summary>
			RCD_CheckError0_NoErrors,
            RCD_CheckError2_ULNInvalid,
            RCD_CheckError3_fInvalid,
            RCD_CheckError4_UNPEInvalid,
            RCD_CheckError7_ULPEInvalid,
            RCD_CheckError8_Overheated,
            RCD_CheckError9_NetworkError,
            RCD_CheckError10_UIECInvalid,
			RCD_CheckError_Unknown,

	        RCDIEC_CheckError0_NoErrors,
	        RCDIEC_CheckError2_ULNInvalid,
	        RCDIEC_CheckError3_fInvalid,
	        RCDIEC_CheckError4_UNPEInvalid,
	        RCDIEC_CheckError7_ULPEInvalid,
	        RCDIEC_CheckError8_Overheated,
	        RCDIEC_CheckError9_NetworkError,
	        RCDIEC_CheckError10_UIECInvalid,
	        RCDIEC_CheckError_Unknown,
			
			// Update Procedure Errors
            Update_FileMissing,
            Update_FileIsNotCorrect,
            Update_UpdateModeCouldNotBeAquired,
            Update_PackageTransferError,
            Update_UpdateCouldNotBeFinished,
            BeginProcedureStatusTrialsTireOut,
            IncorrectStartupMeasurementType,
            IncorrectPreparingMeasuementType,
            PreparingProcedureStatusTrialsTireOut,
		}

		/// <summary>
		/// There is no setter, so the error kind cannot change once the event args exist.
		/// </summary>
		private ProcedureErrorType _errorType;
        /// <summary>
        /// Set to Unknown by every constructor; only the ErrorProcedureState setter changes it, so
        /// code that knows the procedure state must assign it after construction.
        /// </summary>
        private CommunicationHandler.ProcedureState _errorProcedureState;

        public CommunicationHandler.ProcedureState ErrorProcedureState {
            get { return _errorProcedureState; }
            set { _errorProcedureState = value; }
        }
		public ProcedureErrorType ErrorType {
			get { return _errorType; }
		}

		/// <summary>
		/// The value is stored as is without validation, so a numeric value cast to
		/// ProcedureErrorType with no defined member is kept unchanged.
		/// </summary>
		public ProcedureErrorEventArgs(ProcedureErrorType errorType)
        {
			_errorType = errorType;
            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
		}

        internal ProcedureErrorEventArgs(CommunicationHandler.MeterInternalErrorType internalErrorType)
        {
            // Example: a value named Fuse16AIsDamaged becomes InternalError_Fuse16AIsDamaged and
            // resolves to that member. A name with no matching member, or an unnamed numeric value
            // (whose ToString gives digits), yields Unknown.
            string tempStr = "InternalError_" + internalErrorType.ToString();
            // Enum.IsDefined with a string compares names case-sensitively, so only an exact match
            // reaches Enum.Parse, and because the name is already confirmed, Parse cannot throw
            // here.
            if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
                _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
            else
                _errorType = ProcedureErrorType.Unknown;

            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(CommunicationHandler.MeterMonitorStatus meterMonitorError)
        {
            // Same name lookup as the internal-error constructor, using the MonitorError_ prefix.
            string tempStr = "MonitorError_" + meterMonitorError.ToString();
            if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
                _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
            else
                _errorType = ProcedureErrorType.Unknown;

            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(RCDProcedure.UbReRCDError ubReRcdError)
        {
            // Both RCD source enums share the RCD_ prefix, so the chosen member depends only on
            // the source value's name, not on which enum it came from.
            string tempStr = "RCD_" + ubReRcdError.ToString();
            if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
                _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
            else
                _errorType = ProcedureErrorType.Unknown;

            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(RCDProcedure.IaTaRCDError iaTaRcdError)
        {
            string tempStr = "RCD_" + iaTaRcdError.ToString();
            if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
                _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
            else
                _errorType = ProcedureErrorType.Unknown;

            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(RCDIECProcedure.UbReRCDIECError ubReRcdError)
        {
	        // IEC values use the RCDIEC_ prefix, so a name that exists only in the RCD_ block maps
	        // to Unknown here.
	        string tempStr = "RCDIEC_" + ubReRcdError.ToString();
	        if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
		        _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
	        else
		        _errorType = ProcedureErrorType.Unknown;

	        _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(RCDIECProcedure.IaTaRCDIECError iaTaRcdError)
        {
	        string tempStr = "RCDIEC_" + iaTaRcdError.ToString();
	        if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
		        _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
	        else
		        _errorType = ProcedureErrorType.Unknown;

	        _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }

        internal ProcedureErrorEventArgs(PATSerialPortErrorEventArgs.PATSerialPortErrorType serialPortError)
        {
            // Serial port errors map through the ComError_ prefix; a serial error kind with no
            // ComError_ member is reported as Unknown.
            string tempStr = "ComError_" + serialPortError.ToString();
            if (Enum.IsDefined(typeof(ProcedureErrorType), tempStr))
                _errorType = (ProcedureErrorType)Enum.Parse(typeof(ProcedureErrorType), tempStr, true);
            else
                _errorType = ProcedureErrorType.Unknown;

            _errorProcedureState = CommunicationHandler.ProcedureState.Unknown;
        }
    }
}
