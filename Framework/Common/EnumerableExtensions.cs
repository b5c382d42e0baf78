using System.Collections.Generic;

namespace Brarovo.Framework.Common
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// One line of text for a sequence, e.g. "[a; b]".
        /// </summary>
        public static string AsText<T>(this IEnumerable<T> items)
        {
            return "[" + string.Join("; ", items) + "]";
        }
    }
}
