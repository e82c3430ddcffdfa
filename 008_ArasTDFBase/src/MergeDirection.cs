/*
 * Enumerates the four merge directions: Up, Right, Down and Left.
 */
namespace Aras.TDF.Base
{
	public enum MergeDirection
	{
    Up,
    
    Right,
    
    Down,
    
    Left
  }
}
