/*
 * Reads the first 19 bytes of a file and turns fixed byte positions into three string Results with
 * no unit. Bytes 0–2 form the first string and bytes 3–5 the second. Bytes 6–8 form the third,
 * with a dot inserted after the first of them. Each byte becomes one character through
 * Convert.ToChar, so the file is treated as single-byte text, and only bytes 0–8 are used.
 */
using System;
using System.Collections.Generic;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;

using System.IO;

using System.IO.Ports;

using PATDataLink;
using PATDataLink.CommunicationHandlers;
using PATDataLink.MessageFrames;
using PATDataLink.MessageFrames.ReceivedFrames;

namespace PATDataLink.CommunicationHandlers.Parsers
{
    internal class FileParser
    {
        public List<Result> ParseFirmwareInformationFile(string filePath)
        {
                List<Result> parameters = new List<Result>();

                // FileMode.Open throws if the file does not exist, before any Result is built.
                FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                byte[] fileData = new byte[19];

                try
                {
                    // Read may return fewer than 19 bytes; positions it does not fill stay zero
                    // and later become NUL characters.
                    fileStream.Read(fileData, 0, 19);
                }
                finally
                {
                    // Closing in finally releases the file handle even when Read throws.
                    fileStream.Close();
                }

                string meterName, patNumber, firmware;

                meterName = Convert.ToChar(fileData[0]).ToString() + Convert.ToChar(fileData[1]).ToString() + Convert.ToChar(fileData[2]).ToString();
                patNumber = Convert.ToChar(fileData[3]).ToString() + Convert.ToChar(fileData[4]).ToString() + Convert.ToChar(fileData[5]).ToString();
                // For example, bytes '1', '2', '3' at positions 6–8 give "1.23".
                firmware = Convert.ToChar(fileData[6]).ToString() + "." + Convert.ToChar(fileData[7]).ToString() + Convert.ToChar(fileData[8]).ToString();

                parameters.Add(new Result(Parameter.Version_MeterName, ResultType.String, UnitType.NoUnit, meterName));
                parameters.Add(new Result(Parameter.Version_PATNumber, ResultType.String, UnitType.NoUnit, patNumber));
                parameters.Add(new Result(Parameter.Version_Firmware, ResultType.String, UnitType.NoUnit, firmware));

                return parameters;
        }
    }
}
