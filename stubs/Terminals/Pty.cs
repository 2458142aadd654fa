// A pair of linked pseudo-terminals made by socat, standing in for a serial cable: the SDK opens one end through
// its serial-port path (a link such as "\\.\COM5" in the working folder), a stand-in terminal the other.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Terminals
{
    public sealed class Pty : IDisposable
    {
        private readonly Process _socat;

        public Pty(string sdkEnd, string terminalEnd)
        {
            SdkEnd = sdkEnd;
            TerminalEnd = terminalEnd;
            File.Delete(sdkEnd);
            File.Delete(terminalEnd);
            // Mono splits the arguments by shell rules and socat unescapes its addresses: each halves the backslashes of "\\.\COM5".
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link=\"{sdkEnd.Replace(@"\", @"\\\\")}\" pty,raw,echo=0,link=\"{terminalEnd.Replace(@"\", @"\\\\")}\"") { UseShellExecute = false });
            var deadline = DateTime.Now.AddSeconds(10);
            while (!(File.Exists(sdkEnd) && File.Exists(terminalEnd)))
            {
                if (DateTime.Now > deadline) throw new TimeoutException("socat made no pty pair");
                Thread.Sleep(50);
            }
        }

        /// <summary>The link the SDK opens, e.g. "\\.\COM5" for serial port 5.</summary>
        public string SdkEnd { get; }

        /// <summary>The link the stand-in terminal opens.</summary>
        public string TerminalEnd { get; }

        /// <summary>Opens the terminal's end as a plain read/write stream.</summary>
        public FileStream OpenTerminalEnd()
        {
            var stream = new FileStream(TerminalEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            // take the handle before the stream is handed on: Mono's FileStream then keeps no write buffer, whose unlocked
            // flush on a read from another thread could double or drop a short write such as a one-byte ACK
            _ = stream.SafeFileHandle;
            return stream;
        }

        public void Dispose()
        {
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit(2000);
            File.Delete(SdkEnd);
            File.Delete(TerminalEnd);
        }
    }
}
