/*
 * Attaches objects to classification nodes of a ClassStructure and reads them back with
 * inheritance: asking for a class returns the objects stored under that class and under each of
 * its ancestors. classStructs and Objs4ClassStructs are parallel lists, where the nth entries pair
 * a node with its object. ClassableStrings narrows this to strings.
 */
using System;
using System.Collections;
using System.Linq;

namespace Aras.Server.Core
{
    [Serializable]
    class ClassableItems
    {

        [NonSerialized]
        protected ArrayList classStructs = new ArrayList();

        protected ArrayList Objs4ClassStructs = new ArrayList();

        [field: NonSerialized]
        internal ClassStructure ClassStructure { get; }

        internal int Count => classStructs.Count;

        internal ClassableItems(ClassStructure classStructure)
        {
            // A null structure raises ArgumentException.
            ClassStructure = classStructure ?? throw new ArgumentException("ClassStructure must not be nothing");
        }

        protected void AddObject(string classification, Object obj)
        {
            ClassStructureItem classStructPath = ClassStructure.Item(classification);

            // An object whose classification names no node is dropped without error.
            if (classStructPath != null)
            {
                classStructs.Add(classStructPath);
                Objs4ClassStructs.Add(obj);
            }
        }

        protected ArrayList GetObjects(string classification)
        {
            ArrayList result = new ArrayList();

            ClassStructureItem compareToItem = ClassStructure.Item(classification);

            if (compareToItem != null)
            {
                ClassStructureItem[] arr = ClassStructure.Items.ToArray();
                // Nodes are visited in reverse of the set's array order. For each node that is the
                // requested one or its ancestor, every object stored under it is appended in
                // insertion order. With "x" on the root and "y" on "A", Items("A") holds both and
                // Items("") holds only "x".
                for (int i = arr.Length - 1; i >= 0; --i)
                {
                    ClassStructureItem csItem = arr[i];
                    if (ClassStructure.LtOrEq(csItem, compareToItem))
                    {
                        int objIndex = classStructs.IndexOf(csItem);
                        while (objIndex > -1)
                        {
                            result.Add(Objs4ClassStructs[objIndex]);
                            objIndex = classStructs.IndexOf(csItem, objIndex + 1);
                        }
                    }
                }
            }

            return result;
        }

    }

    [Serializable]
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
            // ToArray(typeof(string)) needs every stored object to be a string, which Add ensures.
            return (string[])GetObjects(classification).ToArray(typeof(string));
        }
    }
}
