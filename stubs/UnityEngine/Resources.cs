// Stand-in for the Unity engine: Resources, finding every loaded object.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every live object of the type: inactive objects, prefabs and assets included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (Object o in Engine.AllObjects())
            {
                if (type.IsInstanceOfType(o)) found.Add(o);
            }
            return found.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Engine.AllObjects())
            {
                if (o is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }
}
