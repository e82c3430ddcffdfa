/*
 * Enumerates three element content kinds: Common, Static and Dynamic.
 */
namespace Aras.TDF.Base
{
	public enum ElementContentType
	{
    Common,

		Static,
		
    Dynamic
  }
}
