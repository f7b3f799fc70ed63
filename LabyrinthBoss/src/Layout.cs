/*
 * Plain data holders for the labyrinth layout: a cell rectangle, station specs and trap-group
 * specs, which the boss controller's SpawnStations turns into live stations and groups.
 */
using System;
using System.Collections.Generic;

namespace LabyrinthBoss
{
    internal struct CellRect
    {
        public int x, y, width, height;
        public CellRect(int x, int y, int width, int height)
        { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    internal class StationSpec
    {
        /// <summary>
        /// Values starting with "Lever" mark lever stations; any other value is a trap station.
        /// </summary>
        public string Type;
        public int Cx, Cy;
        public int Phase;
        public float Aim;
        public string Group;           // trap group id
    }

    internal class GroupSpec
    {
        public string Id;
        public int Phase;
        public string Type;
        public float[] Aims;
        public string Name;
        /// <summary>
        /// Created empty with the spec, so it is never null.
        /// </summary>
        public readonly List<StationSpec> Members = new List<StationSpec>();
    }
}
