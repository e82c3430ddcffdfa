/*
 * Narrows the classified store to strings. Items returns, as an array, the strings filed on a
 * class and on its ancestors.
 */
using System;

namespace Aras.Server.Core
{
	[Serializable()]
	class ClassableStrings : ClassableItems
	{
		internal ClassableStrings(ClassStructure classStructure) : base(classStructure)
		{
		}
		
		internal void Add(string classification, string str)
		{
			AddObject(classification, str);
		}
		
		internal string[] Items(string classification)
		{
			return (string[])GetObjects(classification).ToArray(typeof(string));
		}
	}
}
