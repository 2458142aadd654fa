// Stand-in for the masters of the mStart ECR_API library (vendor library, not served by any registry): a master opens
// the link to the terminal, sends requests through its composer and raises one handler per kind of message that its
// decomposer takes out of what the terminal sends back. A damaged message raises ReceiveErrorHandler; a TCP link
// that drops raises ConnectionErrorHandler.
using System;
using System.IO;
using System.Threading;
using ECR_API.Communication;
using ECR_API.Message;
using ECR_API.Message.Composer;
using ECR_API.Message.Decomposer;
using ECR_API.Message.P2E;

namespace ECR_API.Master
{
    public abstract class ECRMaster
    {
        private readonly MessageComposer _composer;
        private readonly MessageDecomposer _decomposer;
        private readonly CommunicationInterface _communication;
        private Stream _stream;

        protected ECRMaster(MessageComposer composer, MessageDecomposer decomposer, CommunicationInterface communication)
        {
            _composer = composer;
            _decomposer = decomposer;
            _communication = communication;
        }

        public event P2EMessageHandler<AuthorisationResponse> AuthorisationResponseMessageHandler;
        public event P2EMessageHandler<AdministrativeResponse> AdministrativeResponseMessageHandler;
        public event P2EMessageHandler<BreakResponse> BreakResponseMessageHandler;
        public event P2EMessageHandler<CardInsertEvent> CardInsertMessageHandler;
        public event P2EMessageHandler<CardRemovedEvent> CardRemovedMessageHandler;
        public event P2EMessageHandler<CheckTrack2Event> CheckTrack2EventMessageHandler;
        public event P2EMessageHandler<EMVApplicationEvent> EMVApplicationEventMessageHandler;
        public event P2EMessageHandler<Error> ErrorMessageHandler;
        public event P2EMessageHandler<Hold> HoldMessageHandler;
        public event P2EMessageHandler<PINEntryEvent> PINEntryEventMessageHandler;
        public event P2EMessageHandler<TerminalStatusResponse> TerminalStatusResponseMessageHandler;
        public event ReceiveErrorHandler ReceiveErrorHandler;

        public void Connect()
        {
            var stream = _communication.Open();
            _stream = stream;
            new Thread(() => ReadLoop(stream)) { IsBackground = true, Name = "ECRMaster reader" }.Start();
        }

        public void Disconnect()
        {
            _stream = null;
            _communication.Close();
        }

        public void Send(E2PMessage message)
        {
            var stream = _stream ?? throw new InvalidOperationException("ECR master is not connected");
            var data = _composer.Compose(message);
            lock (stream)
            {
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }

        private void ReadLoop(Stream stream)
        {
            var buffer = new byte[4096];
            while (true)
            {
                int count;
                string error = "Connection closed by the terminal";
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    count = 0;
                    error = ex.Message;
                }
                if (count <= 0)
                {
                    if (_stream != stream) return;
                    _stream = null;
                    OnConnectionError(error);
                    return;
                }
                _decomposer.Add(buffer, count);
                while (true)
                {
                    P2EMessage message;
                    try
                    {
                        message = _decomposer.Next();
                    }
                    catch (FormatException ex)
                    {
                        ReceiveErrorHandler?.Invoke(ex.Message);
                        continue;
                    }
                    if (message == null) break;
                    Raise(message);
                }
            }
        }

        /// <summary>The link failed or was closed by the other side.</summary>
        protected virtual void OnConnectionError(string errorDescription)
        {
            ReceiveErrorHandler?.Invoke(errorDescription);
        }

        private void Raise(P2EMessage message)
        {
            switch (message)
            {
                case AuthorisationResponse m: AuthorisationResponseMessageHandler?.Invoke(m); break;
                case AdministrativeResponse m: AdministrativeResponseMessageHandler?.Invoke(m); break;
                case BreakResponse m: BreakResponseMessageHandler?.Invoke(m); break;
                case CardInsertEvent m: CardInsertMessageHandler?.Invoke(m); break;
                case CardRemovedEvent m: CardRemovedMessageHandler?.Invoke(m); break;
                case CheckTrack2Event m: CheckTrack2EventMessageHandler?.Invoke(m); break;
                case EMVApplicationEvent m: EMVApplicationEventMessageHandler?.Invoke(m); break;
                case Error m: ErrorMessageHandler?.Invoke(m); break;
                case Hold m: HoldMessageHandler?.Invoke(m); break;
                case PINEntryEvent m: PINEntryEventMessageHandler?.Invoke(m); break;
                case TerminalStatusResponse m: TerminalStatusResponseMessageHandler?.Invoke(m); break;
            }
        }
    }

    public class SerialECRMaster : ECRMaster
    {
        public SerialECRMaster(SerialMessageComposer composer, SerialMessageDecomposer decomposer, SerialCommunicationInterface communication)
            : base(composer, decomposer, communication)
        {
        }
    }

    public class TCPECRMaster : ECRMaster
    {
        public TCPECRMaster(TCPMessageComposer composer, TCPMessageDecomposer decomposer, TCPCommunicationInterface communication)
            : base(composer, decomposer, communication)
        {
        }

        public event ConnectionErrorHandler ConnectionErrorHandler;

        protected override void OnConnectionError(string errorDescription)
        {
            if (ConnectionErrorHandler == null) base.OnConnectionError(errorDescription);
            else ConnectionErrorHandler(errorDescription);
        }
    }
}
