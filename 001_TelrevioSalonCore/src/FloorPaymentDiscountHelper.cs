using System;
using System.Collections.Generic;
using Telrevio.Salon.Core.Api;
using Telrevio.Salon.Core.Models;

namespace Telrevio.Salon.Core
{
    /// <summary>
    /// Discount per payment method from the restaurant's businessRules
    /// ({"paymentMethodDiscounts": {"cash": 10, ...}}), computed as the cloud's close-preview does.
    /// </summary>
    public static class FloorPaymentDiscountHelper
    {
        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["efectivo"] = "cash",
                ["debit"] = "debit-card",
                ["debito"] = "debit-card",
                ["credit"] = "credit-card",
                ["credito"] = "credit-card",
                ["transfer"] = "bank-transfer",
                ["transferencia"] = "bank-transfer",
                ["mercado-pago"] = "mercadopago",
            };

        /// <summary>Empty dictionary for blank or invalid text.</summary>
        public static Dictionary<string, object> ParseBusinessRulesJson(string json)
        {
            return JsonHelper.ParseObject(json);
        }

        /// <summary>
        /// Key of a payment method: cash, debit-card, credit-card, bank-transfer or mercadopago
        /// (null gives cash); an unknown method is only lower-cased.
        /// </summary>
        public static string NormalizePaymentMethod(string paymentMethod)
        {
            if (string.IsNullOrWhiteSpace(paymentMethod)) return "cash";
            var key = paymentMethod.Trim().ToLowerInvariant().Replace('_', '-').Replace(' ', '-');
            string alias;
            return Aliases.TryGetValue(key, out alias) ? alias : key;
        }

        /// <summary>discount = subtotal * percent / 100, rounded to cents (half away from zero).</summary>
        public static CloseSessionPreview Apply(decimal subtotal, Dictionary<string, object> rules, string paymentMethod)
        {
            var method = NormalizePaymentMethod(paymentMethod);
            var percent = JsonHelper.GetDecimal(JsonHelper.GetObject(rules, "paymentMethodDiscounts"), method);
            var discount = Math.Round(subtotal * percent / 100m, 2, MidpointRounding.AwayFromZero);
            return new CloseSessionPreview
            {
                Subtotal = subtotal,
                PaymentMethodDiscount = discount,
                DiscountPercent = percent,
                Total = subtotal - discount,
                PaymentMethod = method
            };
        }
    }
}
