/*
 * Runs stubs/bin/patmeter on a link path and a readings file in a temp folder, and attaches a
 * CommunicationHandler to that link, so tests can start jobs and wait for how they end. The
 * handler's three events are queued in arrival order, each tagged Completed, StatusUpdate or
 * ProcedureError. Completed, StatusUpdate and Error all take from that queue through Next. Freeze
 * silences the process while it stays alive, and Dispose tears everything down starting with the
 * handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PATDataLink.CommunicationHandlers;
using PATDataLink.CommunicationHandlers.EventArgsHandlers;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>
    /// The meter stand-in (stubs/bin/patmeter) on its own link and READINGS under a temp folder, with a real
    /// CommunicationHandler on it (on a Form without a handle, so its events come on the library's threads).
    /// </summary>
    internal sealed class Meter : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "patmeter-" + Guid.NewGuid().ToString("N"));
        public readonly CommunicationHandler Handler;

        /// <summary>Status updates that came before the Completed or error waited for.</summary>
        public readonly List<ResultEventArgs> Updates = new List<ResultEventArgs>();

        private readonly Process _process;
        private readonly Form _form = new Form();
        /// <summary>
        /// A thread-safe queue, because the handler raises events on its own threads while the test
        /// thread takes from it.
        /// </summary>
        private readonly BlockingCollection<Tuple<string, EventArgs>> _events = new BlockingCollection<Tuple<string, EventArgs>>();

        public Meter(string readings, string portName = null, string stopBits = "One")
        {
            Directory.CreateDirectory(Folder);
            string link = Path.Combine(Folder, "link");
            string readingsPath = Path.Combine(Folder, "readings");
            File.WriteAllText(readingsPath, readings);
            DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries to the first ancestor that holds stubs/bin/patmeter.
            while (!File.Exists(Path.Combine(root.FullName, "stubs/bin/patmeter")))
            {
                root = root.Parent;
            }
            _process = Process.Start(new ProcessStartInfo(Path.Combine(root.FullName, "stubs/bin/patmeter"), link + " " + readingsPath) { UseShellExecute = false });
            // The process creates the link itself; this polls up to 250 × 20 ms = 5 s for it
            // before the handler is built on it.
            for (int i = 0; i < 250 && !File.Exists(link); i++)
            {
                Thread.Sleep(20);
            }

            // portName replaces the link so a test can aim at a port that cannot open; stopBits
            // goes in as the text the settings take.
            Handler = new CommunicationHandler(_form, new DataLinkSettings { PortName = portName ?? link, BaudRate = "115200", Parity = "None", DataBits = "8", StopBits = stopBits });
            Handler.ProcedureCompleted += (sender, e) => _events.Add(Tuple.Create("Completed", (EventArgs)e));
            Handler.ProcedureStatusUpdate += (sender, e) => _events.Add(Tuple.Create("StatusUpdate", (EventArgs)e));
            Handler.ProcedureError += (sender, e) =>
            {
                // NoErrors reports are dropped here, so Error only ever sees real faults.
                if (e.ErrorType != ProcedureErrorEventArgs.ProcedureErrorType.NoErrors)
                {
                    _events.Add(Tuple.Create("ProcedureError", (EventArgs)e));
                }
            };
        }

        /// <summary>Stops the stand-in, so that nothing answers on the link.</summary>
        public void Freeze()
        {
            // SIGSTOP keeps the process and its link alive but unanswering, which differs from a
            // link that has gone away.
            Process.Start("kill", "-STOP " + _process.Id).WaitForExit();
        }

        public ResultEventArgs Completed()
        {
            return (ResultEventArgs)Next("Completed");
        }

        public ResultEventArgs StatusUpdate()
        {
            return (ResultEventArgs)Next("StatusUpdate");
        }

        /// <summary>The next error other than NoErrors, whatever came before it.</summary>
        public ProcedureErrorEventArgs.ProcedureErrorType Error()
        {
            return ((ProcedureErrorEventArgs)Next("ProcedureError")).ErrorType;
        }

        public static object Value(ResultEventArgs e, Parameter id)
        {
            // Single throws unless exactly one parameter in the event has this id.
            return e.Parameters.Single(r => r.Id == id).Value;
        }

        private EventArgs Next(string kind)
        {
            Tuple<string, EventArgs> e;
            // Each take waits up to 60 s, so the limit applies between two events, not to the
            // whole wait.
            while (_events.TryTake(out e, 60000))
            {
                if (e.Item1 == kind)
                {
                    return e.Item2;
                }
                // Status updates that don't match are kept in Updates, which keeps growing across
                // calls on the same Meter.
                if (e.Item1 == "StatusUpdate")
                {
                    Updates.Add((ResultEventArgs)e.Item2);
                }
                else if (kind != "ProcedureError")
                {
                    throw new XunitException("Waited for " + kind + ", got " + e.Item1 + (e.Item2 is ProcedureErrorEventArgs ? " " + ((ProcedureErrorEventArgs)e.Item2).ErrorType : ""));
                }
            }
            throw new XunitException("No " + kind + " within 60 s");
        }

        public void Dispose()
        {
            // The handler goes first so it stops using the link before the process is killed and
            // the folder deleted; Kill also ends a frozen process.
            Handler.Dispose();
            _form.Dispose();
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
