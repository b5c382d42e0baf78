/*
 * Carries an order's delivery data with the restrictions to check it against, and hashes all of
 * it: CalculateHash has AppendHashText write every reachable value, by reflection, as
 * culture-independent text ended by ';', then hashes the UTF-8 bytes with SHA-256.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Brarovo.Common.Services.DeliveryServices.Restrictions;

namespace Brarovo.Data
{
    /// <summary>
    /// An order to check against a restaurant's delivery restrictions.
    /// </summary>
    public class DeliveryRestrictionsRequest
    {
        public Guid? DeliveryId { get; set; }

        public Guid? OrderId { get; set; }

        public Guid? OrderTypeId { get; set; }

        public bool IsCourierDelivery { get; set; }

        public DateTime DeliveryDate { get; set; }

        public decimal? DeliverySum { get; set; }

        public decimal? DiscountSum { get; set; }

        public long? OverrideTerminalDeliveryDurationInMinutes { get; set; }

        public long SelfServiceDeliveryDuration { get; set; }

        public bool IsReplicationConfigured { get; set; }

        public AssignationAddress DeliveryAddress { get; set; }

        public OrderLocation OrderLocation { get; set; }

        public IEnumerable<AssignationOrderItem> OrderItems { get; set; }

        public IDeliveryRestrictions DeliveryRestrictions { get; set; }

        /// <summary>
        /// SHA-256, in hex, of every public property of the request, of a derived request too,
        /// with the restrictions and items it carries: equal inputs give an equal hash.
        /// </summary>
        public string CalculateHash()
        {
            var text = new StringBuilder();
            AppendHashText(text, this);
            using (var sha256 = SHA256.Create())
            {
                // Removing the dashes from BitConverter's "3F-A0-..." form leaves 64 uppercase hex
                // digits.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", string.Empty);
            }
        }

        private static void AppendHashText(StringBuilder text, object value)
        {
            // Case order matters: string, DateTime and double are caught before IFormattable and
            // IEnumerable, which they would also match, string being an IEnumerable of chars.
            switch (value)
            {
                // A null writes '~', so it differs from an empty string, written "0:", and from an
                // empty collection, written "[]".
                case null:
                    text.Append('~');
                    break;
                case string line:
                    // The length keeps "a;" + "b" apart from "a" + ";b".
                    text.Append(line.Length).Append(':').Append(line);
                    break;
                case DateTime date:
                    // The round-trip "o" format keeps full precision and the Kind, so times a tick
                    // apart or of different Kind hash differently.
                    text.Append(date.ToString("o", CultureInfo.InvariantCulture));
                    break;
                case double number:
                    text.Append(number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case IFormattable formattable:
                    // Decimals, ints, Guids and enums land here; the invariant culture writes 1.5m
                    // as "1.5" on any machine.
                    text.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                    break;
                case bool flag:
                    text.Append(flag);
                    break;
                case IEnumerable items:
                    text.Append('[');
                    // Items keep their order, so the same elements reordered hash differently.
                    foreach (var item in items)
                        AppendHashText(text, item);
                    text.Append(']');
                    break;
                default:
                    text.Append('{');
                    // Ordinal sorting by name keeps the text independent of the order reflection
                    // returns properties in; indexers are skipped because GetValue needs index
                    // arguments for them.
                    foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                 .Where(p => p.GetIndexParameters().Length == 0)
                                 .OrderBy(p => p.Name, StringComparer.Ordinal))
                    {
                        text.Append(property.Name).Append('=');
                        AppendHashText(text, property.GetValue(value));
                    }
                    text.Append('}');
                    break;
            }
            // Every value ends in ';', so adjacent values and list items stay apart.
            text.Append(';');
        }
    }
}
