/*
 * Names a payment method by numeric id and name, and classifies it with a PaymentType value.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class PaymentMethod
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public PaymentType Type { get; set; }
    }
}
