/*
 * Exception for item-level errors that can carry the error Item and use its error string as the
 * message.
 */
using System;
using Aras.IOM;

namespace Aras.Server.Core
{
  public class ItemErrorException : Exception
  {
    public ItemErrorException()
    { }

    public ItemErrorException(string message)
      : base(message)
    { }

    public ItemErrorException(string message, Exception ex)
      : base(message, ex)
    { }

    /// <summary>
    /// A null error throws ArgumentNullException from GetErrorString before the base constructor
    /// runs.
    /// </summary>
    public ItemErrorException(Item error)
      : this(GetErrorString(error))
    {
      Error = error;
    }

    static string? GetErrorString(Item error)
    {
      if (error is null)
      {
        throw new ArgumentNullException(nameof(error));
      }

      return error.getErrorString();
    }

    public Item? Error { get; }
  }
}
