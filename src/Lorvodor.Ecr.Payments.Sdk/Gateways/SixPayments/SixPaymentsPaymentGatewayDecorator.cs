/*
 * Controls the Windows service named eftmpd through ServiceController, checking its status before
 * asking it to start or stop. Each method opens its own controller in a using block. Each logs any
 * exception instead of rethrowing it, so callers never see a failure from these calls.
 */
using System;
using System.ServiceProcess;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments
{
    public class SixPaymentsPaymentGatewayDecorator : PaymentGatewayDecoratorBase
    {
        public SixPaymentsPaymentGatewayDecorator(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }

        public override void StartService()
        {
            try
            {
                using (var serviceController = new ServiceController("eftmpd"))
                {
                    // Stop is requested only when the status reads Running. Stop returns without
                    // waiting for the Stopped state, so the next log line means only that the
                    // request was sent.
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        LogInformation("Stopping SixPaymentService");
                        serviceController.Stop();
                        LogInformation("SixPaymentService stopped");
                    }
                    else
                        LogInformation("SixPaymentService is already stopped");
                }
            }
            catch (Exception e)
            {
                LogError($"Error while stopping SixPaymentsService\r\n{e}", e);
            }
        }

        public override void StopService()
        {
            try
            {
                using (var serviceController = new ServiceController("eftmpd"))
                {
                    // Start is requested for any status other than Running, pending states
                    // included; any exception from it is caught and logged below.
                    if (serviceController.Status != ServiceControllerStatus.Running)
                    {
                        LogInformation("Starting SixPaymentService");
                        
                        serviceController.Start();
                        
                        LogInformation("SixPaymentService started successfully");
                    }
                    else
                        LogInformation("SixPaymentService is running");
                }
            }
            catch (Exception e)
            {
                LogError($"Error while starting SixPaymentsService\r\n{e}", e);
            }
        }
    }
}
