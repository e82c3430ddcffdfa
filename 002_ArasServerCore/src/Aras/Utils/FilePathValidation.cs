namespace Aras.Utils
{
    using System;
    using System.IO;

    internal static class FilePathValidation
    {
        /// <summary>
        /// Accepts a bare file name only: a name with a directory part, a "..", or a character that
        /// is not valid in a file name throws, so the caller cannot be led outside its folder.
        /// </summary>
        internal static void ValidateFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || fileName.IndexOfAny(new[] { '/', '\\', ':' }) >= 0
                || fileName.Contains("..", StringComparison.Ordinal))
            {
                throw new ArgumentException("File name '" + fileName + "' is not valid.", nameof(fileName));
            }
        }
    }
}
