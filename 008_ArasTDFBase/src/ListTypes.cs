/*
 * String constants for the list styles bullet, numeric and alpha.
 */
namespace Aras.TDF.Base
{
	public static class ListTypes
	{
		public const string Bullet = "bullet";

    public const string Numeric = "numeric";

    public const string Alpha = "alpha";
  }
}
