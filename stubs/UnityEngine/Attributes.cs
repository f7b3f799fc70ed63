// Stand-in for the Unity engine: the serialization attribute.
using System;

namespace UnityEngine
{
    /// <summary>Marks a non-public field that Instantiate copies, as Unity's serializer does.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
