/*
 * Holds either the file results of a finished conversion or the exception of a failed one. Success
 * is judged only by whether an exception is set.
 */
namespace Aras.ConversionFramework.Models
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.ConversionFramework.Converter;

    /// <summary>
    ///     The outcome of a conversion: the files it made, or the exception it failed with.
    /// </summary>
    public class ConversionResult
    {
        public ConversionResult(IEnumerable<FileConversionResult> fileResults)
        {
            // A null sequence becomes an empty list, and the input is copied into a new list.
            FileResults = (fileResults ?? Enumerable.Empty<FileConversionResult>()).ToList();
        }

        public ConversionResult(Exception exception)
        {
            // A failure carries an empty list, so FileResults is never null.
            FileResults = new List<FileConversionResult>();
            Exception = exception;
        }

        public IList<FileConversionResult> FileResults { get; private set; }

        public Exception Exception { get; private set; }

        public bool IsSucceeded
        {
            // A result built with a null exception counts as succeeded.
            get { return Exception == null; }
        }
    }
}
