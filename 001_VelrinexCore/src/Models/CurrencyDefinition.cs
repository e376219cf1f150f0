using System.Collections.Generic;

namespace Velrinex.Core.Models
{
    /// <summary>
    /// Represents a currency format option with code, display symbol, and Excel format string
    /// </summary>
    public class CurrencyDefinition
    {
        /// <summary>
        /// Currency code (e.g., "USD", "EUR", "GBP", "JPY")
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Display symbol (e.g., "$", "€", "£", "¥")
        /// </summary>
        public string DisplaySymbol { get; set; }

        /// <summary>
        /// Excel format string (e.g., "[$$-409]" for USD, "[$€-2]" for EUR)
        /// </summary>
        public string FormatToken { get; set; }

        /// <summary>
        /// Create empty currency definition
        /// </summary>
        public CurrencyDefinition()
        {
        }

        /// <summary>
        /// Create currency definition with values
        /// </summary>
        public CurrencyDefinition(string code, string displaySymbol, string formatToken)
        {
            Code = code;
            DisplaySymbol = displaySymbol;
            FormatToken = formatToken;
        }

        /// <summary>
        /// Get default currency list
        /// </summary>
        public static List<CurrencyDefinition> Defaults()
        {
            // A new list and new objects on each call, so callers can change theirs without
            // touching the others.
            return new List<CurrencyDefinition>
            {
                new CurrencyDefinition("USD", "$", "[$$-409]"),
                new CurrencyDefinition("EUR", "€", "[$€-2]"),
                new CurrencyDefinition("GBP", "£", "[$£-809]"),
                new CurrencyDefinition("JPY", "¥", "[$¥-411]")
            };
        }
    }
}
