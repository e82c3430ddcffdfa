/*
 * Appends a CRLF line end whatever the platform newline, optionally after a value, returning the
 * builder for chaining.
 */
using System.Linq;
using System.Text;

namespace Aras.Server.Core
{
  internal static class StringBuilderExtensions
  {
    public static StringBuilder AppendWindowsLine(this StringBuilder sb)
    {
      return sb.Append("\r\n");
    }
    public static StringBuilder AppendWindowsLine(this StringBuilder sb, string value)
    {
      sb.Append(value);
      return sb.AppendWindowsLine();
    }
  }
}
