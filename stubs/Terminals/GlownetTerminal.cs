// Stand-in for the Glownet USB-to-WCF service (the local service in front of the Glownet wristband reader) that
// GlownetPaymentGateway calls at http://localhost:9555: a WCF ServiceHost, BasicHttpBinding, on the same contract
// (IsServiceReady, IsDeviceReady, Initialize, Payment, CancelPayment).
// The reader is not ready until Initialize (Payment before it answers -98). Payment echoes ExternalId and answers by
// the amount (in cents): ending 99 refused by the reader (-1), 98 dismissed on the reader (-2), 97 no wristband shown:
// it waits the request's Timeout seconds and answers -6; else 1 with a new TransactionId. CancelPayment: -3 for an
// unknown TransactionId, -4 if already cancelled, else 1 with a new TransactionId.
//   dotnet run --project stubs/Terminals -- glownet 9555
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;

namespace Terminals
{
    public static class GlownetTerminal
    {
        const string DataNamespace = "http://schemas.datacontract.org/2004/07/GlownetUsbToWcfService.Service";

        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1])))
            {
                Console.WriteLine("glownet service on http://localhost:" + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port)
        {
            var host = new ServiceHost(new Service(), new Uri("http://localhost:" + port));
            host.AddServiceEndpoint(typeof(IGlownetUSBService), new BasicHttpBinding(BasicHttpSecurityMode.None), "");
            host.Open();
            return host;
        }

        [ServiceContract(Name = "IGlownetUSBService", Namespace = "http://tempuri.org/")]
        public interface IGlownetUSBService
        {
            [OperationContract] bool IsServiceReady();
            [OperationContract] bool IsDeviceReady();
            [OperationContract] bool Initialize();
            [OperationContract] PaymentResponse Payment(PaymentRequest request);
            [OperationContract] PaymentResponse CancelPayment(CancelPaymentRequest request);
        }

        [DataContract(Namespace = DataNamespace)]
        public class PaymentRequest
        {
            [DataMember] public string Amount { get; set; }
            [DataMember] public string Currency { get; set; }
            [DataMember] public string ExternalId { get; set; }
            [DataMember] public int Timeout { get; set; }
        }

        [DataContract(Namespace = DataNamespace)]
        public class CancelPaymentRequest
        {
            [DataMember] public string ExternalId { get; set; }
            [DataMember] public int Timeout { get; set; }
            [DataMember] public string TransactionId { get; set; }
        }

        [DataContract(Namespace = DataNamespace)]
        public class PaymentResponse
        {
            [DataMember] public string ExternalId { get; set; }
            [DataMember] public string Status { get; set; }
            [DataMember] public string TransactionId { get; set; }
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        class Service : IGlownetUSBService
        {
            bool deviceReady;
            int lastNumber;
            readonly Dictionary<string, bool> cancelled = new Dictionary<string, bool>();

            public bool IsServiceReady() => true;

            public bool IsDeviceReady() => deviceReady;

            public bool Initialize() => deviceReady = true;

            public PaymentResponse Payment(PaymentRequest request)
            {
                Console.WriteLine($"Payment {request.ExternalId} {request.Amount} {request.Currency} timeout {request.Timeout}");
                var response = new PaymentResponse { ExternalId = request.ExternalId };
                if (!deviceReady)
                {
                    response.Status = "-98";
                }
                else if (!int.TryParse(request.Amount, out var cents) || cents <= 0 || cents % 100 == 99)
                {
                    response.Status = "-1";
                }
                else if (cents % 100 == 98)
                {
                    response.Status = "-2";
                }
                else if (cents % 100 == 97)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(request.Timeout));
                    response.Status = "-6";
                }
                else
                {
                    lock (cancelled)
                    {
                        response.Status = "1";
                        response.TransactionId = "GN" + (++lastNumber).ToString("D6");
                        cancelled[response.TransactionId] = false;
                    }
                }
                return response;
            }

            public PaymentResponse CancelPayment(CancelPaymentRequest request)
            {
                Console.WriteLine($"CancelPayment {request.ExternalId} of {request.TransactionId}");
                var response = new PaymentResponse { ExternalId = request.ExternalId };
                lock (cancelled)
                {
                    if (request.TransactionId == null || !cancelled.TryGetValue(request.TransactionId, out var isCancelled))
                    {
                        response.Status = "-3";
                    }
                    else if (isCancelled)
                    {
                        response.Status = "-4";
                    }
                    else
                    {
                        cancelled[request.TransactionId] = true;
                        response.Status = "1";
                        response.TransactionId = "GN" + (++lastNumber).ToString("D6");
                    }
                }
                return response;
            }
        }
    }
}
