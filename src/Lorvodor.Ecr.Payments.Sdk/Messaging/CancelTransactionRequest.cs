/*
 * Carries what a cancellation needs: the transaction to cancel, device and custom configurations,
 * point of sale, user, optional terminal, a printing flag, extra info and a sequential number. The
 * public constructor replaces a null extra info with a new object and a null configuration list
 * with an empty list. It stores the rest as passed.
 */
using System;
using System.Collections.Generic;
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class CancelTransactionRequest : EcrSdkRequestBase
    {
        public int EcrSequentialNumber { get; set; } = -1;
        public PaymentGatewayTransaction Transaction { get; set; }
        public PaymentGatewayDeviceConfiguration DeviceConfiguration { get; set; }
        public IEnumerable<PosCustomConfiguration> PosCustomConfigurations { get; set; }
        /// <summary>
        /// Neither constructor sets this, so it stays default(DateTime) unless a caller assigns it
        /// after construction.
        /// </summary>
        public DateTime AccountingDate { get; set; }
        public POS POS { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// Null when no terminal is given, which is the constructor's default.
        /// </summary>
        public int? TerminalId { get; set; }
        public bool PrintOnOrderman { get; set; }
        public PaymentGatewayExtraInfo ExtraInfo { get; set; }

        /// <summary>
        /// Private; outside code builds instances through the constructor below, which is the only
        /// path that applies the null fallbacks.
        /// </summary>
        private CancelTransactionRequest() { }

        public CancelTransactionRequest(PaymentGatewayTransaction paymentGatewayTransaction, 
                                        PaymentGatewayDeviceConfiguration deviceConfiguration, 
                                        IEnumerable<PosCustomConfiguration> customConfigurations, 
                                        POS pos,
                                        int userId,
                                        int? terminalId = null,
                                        bool printOrderman = false,
                                        int ecrSequentialNumber = -1,
                                        PaymentGatewayExtraInfo extraInfo = null
                                        )
        {
            if (extraInfo == null)
                extraInfo = new PaymentGatewayExtraInfo();

            if (customConfigurations == null)
            {
                customConfigurations = new List<PosCustomConfiguration>();
            }
            this.Transaction = paymentGatewayTransaction;
            this.DeviceConfiguration = deviceConfiguration;
            this.PosCustomConfigurations = customConfigurations;
            this.POS = pos;
            this.UserId = userId;
            this.TerminalId = terminalId;
            this.PrintOnOrderman = printOrderman;

            this.ExtraInfo = extraInfo;
            this.EcrSequentialNumber = ecrSequentialNumber;
        }
    }
}
