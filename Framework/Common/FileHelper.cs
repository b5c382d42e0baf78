using System.IO;
using System.Linq;

namespace Brarovo.Framework.Common
{
    public static class FileHelper
    {
        /// <summary>
        /// The name with every character that a file name may not hold replaced.
        /// </summary>
        public static string NormalizeFileName(string name, char replacement)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? replacement : c).ToArray());
        }
    }
}
