/*
 * Copies the link settings onto a System.IO.Ports.SerialPort before it is used. Port name, baud
 * rate and data bits are assigned directly or converted to integers. Parity and stop bits are
 * mapped from names, and unrecognised names fall back to defaults.
 */
using System;
using System.IO.Ports;
using PATDataLink.CommunicationHandlers;

namespace PATDataLink.Config
{
    class SerialConfigurator
    {
        /// <summary>
        /// Configures the port settings for RS232 communication
        /// </summary>
        /// <param name="serialPort"></param>
        /// <param name="dataLinkSettings"></param>
        public static void Configure(SerialPort serialPort, DataLinkSettings dataLinkSettings)
        {
            serialPort.PortName = dataLinkSettings.PortName;
            // If Convert.ToInt32 cannot read the value it throws, leaving the port name already
            // set but the later properties untouched.
            serialPort.BaudRate = Convert.ToInt32(dataLinkSettings.BaudRate);

            // Matching is case-sensitive, so any other text, such as "odd", or a null value
            // selects Parity.None.
            switch (dataLinkSettings.Parity)
            {
                case "Odd":
                    {
                        serialPort.Parity = Parity.Odd;
                        break;
                    }
                case "Even":
                    {
                        serialPort.Parity = Parity.Even;
                        break;
                    }
                default:
                    {
                        serialPort.Parity = Parity.None;
                        break;
                    }
            }

            // Data bits go through the same integer conversion as the baud rate.
            serialPort.DataBits = Convert.ToInt32(dataLinkSettings.DataBits);

            // Names are matched exactly, and anything unrecognised ends up as one stop bit, the
            // same result as the "None" case.
            switch (dataLinkSettings.StopBits)
            {
                case "Two":
                    {
                        serialPort.StopBits = StopBits.Two;
                        break;
                    }
                case "OnePointFive":
                    {
                        serialPort.StopBits = StopBits.OnePointFive;
                        break;
                    }
                case "None":
                    {
                        // SerialPort refuses StopBits.None; a character on a serial line always ends with a stop bit
                        serialPort.StopBits = StopBits.One;
                        break;
                    }
                default:
                    {
                        serialPort.StopBits = StopBits.One;
                        break;
                    }
            }
        }
    }
}
