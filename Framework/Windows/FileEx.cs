using System;
using System.IO;
using System.Threading;

namespace Brarovo.Framework.Windows
{
    public static class FileEx
    {
        /// <summary>
        /// Moves a file, replacing the target; progress is told the bytes moved.
        /// </summary>
        public static void MoveWithProgress(string source, string target, IProgress<long> progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var length = new FileInfo(source).Length;
            File.Delete(target);
            File.Move(source, target);
            progress?.Report(length);
        }

        /// <summary>
        /// Copies a file, replacing the target; progress is told the bytes copied so far.
        /// </summary>
        public static void CopyWithProgress(string source, string target, IProgress<long> progress, CancellationToken token)
        {
            var buffer = new byte[81920];
            using (var input = File.OpenRead(source))
            using (var output = File.Create(target))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    progress?.Report(output.Position);
                }
            }
        }
    }
}
