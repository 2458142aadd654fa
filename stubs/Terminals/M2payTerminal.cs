// Stand-in for the M2Pay service (the local service that drives a Handpoint card terminal) that M2PayPaymentGateway
// calls at its M2PayServiceUrl setting (default http://localhost:9556): a WCF ServiceHost, BasicHttpBinding, with the
// operations Sale and Void over the Solnenor.EcrHandpoint.DTO types (see stubs/Solnenor.EcrHandpoint.DTO).
// Sale (amount in cents) is approved unless the amount ends in .99 (declined) or .98 (cancelled on the terminal); from
// 100.00 up the slip asks for a signature. Void reverses an approved sale of the same TransactionId and amount once;
// anything else is refused. Results and types travel as the SDK's enum numbers.
//   dotnet run --project stubs/Terminals -- m2pay 9556
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using System.Threading;
using Solnenor.EcrHandpoint.DTO;

namespace Terminals
{
    public static class M2payTerminal
    {
        // PaymentGatewayResultCode and PaymentGatewayTransactionType numbers of the SDK
        const int Success = 1, AuthorizationFailed = 2, CanceledByUser = 3, SaleType = 1, StornoType = 2;

        public static void Run(string[] args)
        {
            using (Start(int.Parse(args[1])))
            {
                Console.WriteLine("m2pay service on http://localhost:" + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static IDisposable Start(int port)
        {
            var host = new ServiceHost(new Service(), new Uri("http://localhost:" + port));
            host.AddServiceEndpoint(typeof(IHandpointService), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }

        [ServiceContract(Name = "IHandpointService", Namespace = "http://tempuri.org/")]
        public interface IHandpointService
        {
            [OperationContract] PaymentGatewayTransactionDTO Sale(SaleRequest request);
            [OperationContract] PaymentGatewayTransactionDTO Void(VoidRequest request);
        }

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        class Service : IHandpointService
        {
            int lastNumber;
            readonly Dictionary<string, decimal> approvedSales = new Dictionary<string, decimal>();

            public PaymentGatewayTransactionDTO Sale(SaleRequest request)
            {
                Console.WriteLine($"Sale {request.Amount} terminal {request.Device?.TerminalId}");
                var result = request.Amount % 100 == 99 ? AuthorizationFailed : request.Amount % 100 == 98 ? CanceledByUser : Success;
                var transaction = Answer(SaleType, result, request.Amount / 100m, request.Device);
                transaction.RequiresSignature = result == Success && request.Amount >= 10000;
                if (result == Success)
                {
                    lock (approvedSales) approvedSales[transaction.TransactionId] = transaction.Amount;
                }
                return transaction;
            }

            public PaymentGatewayTransactionDTO Void(VoidRequest request)
            {
                var sale = request.Transaction;
                Console.WriteLine($"Void {sale?.TransactionId} {sale?.Amount}");
                var result = AuthorizationFailed;
                lock (approvedSales)
                {
                    if (sale?.TransactionId != null && approvedSales.TryGetValue(sale.TransactionId, out var amount) && amount == sale.Amount)
                    {
                        approvedSales.Remove(sale.TransactionId);
                        result = Success;
                    }
                }
                return Answer(StornoType, result, sale?.Amount ?? 0, request.Device);
            }

            PaymentGatewayTransactionDTO Answer(int type, int result, decimal amount, PaymentGatewayDeviceConfigurationDTO device)
            {
                var number = Interlocked.Increment(ref lastNumber).ToString("D6");
                var outcome = result == Success ? "APPROVED" : result == CanceledByUser ? "CANCELLED BY USER" : "DECLINED";
                return new PaymentGatewayTransactionDTO
                {
                    TransactionGuid = Guid.NewGuid(),
                    TransactionId = result == Success ? "M2P" + number : null,
                    TransactionNumberString = number,
                    Amount = amount,
                    TransactionResult = result,
                    TransactionType = type,
                    TransactionDisclaimer = outcome,
                    SlipText = $"TERMINAL {device?.TerminalId}\r\n{(type == SaleType ? "SALE" : "VOID")} {amount.ToString("0.00", CultureInfo.InvariantCulture)}\r\nTRANSACTION {number}\r\n{outcome}"
                };
            }
        }
    }
}
