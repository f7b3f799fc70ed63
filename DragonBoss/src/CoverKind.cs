/*
 * Names three cover kinds, Heap, Mound and Mimic, as plain enum values.
 */
using UnityEngine;

namespace DragonBoss
{
    internal enum CoverKind
    {
        Heap,
        Mound,
        Mimic
    }
}
