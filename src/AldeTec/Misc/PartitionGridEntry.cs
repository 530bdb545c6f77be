/*
 * Holds the grid cells recorded for one partition entry, which AddEntry appends and GetCellIndex
 * reads back by position.
 */
using System;
using GGUtil.Misc;
using Unity.Mathematics;
using FloatMath = GGUtil.Math.MathUtil;
namespace AldeTec.Misc
{
    internal struct PartitionGridEntry
    {
        public ValueTypeList4<int2> entries;

        public void AddEntry(int2 entry)
        {
            entries.Add(entry);
        }

        
        /// <param name="index">Required to be in range before call.</param>
        public int2 GetCellIndex(int index)
        {
            return entries[index];
        }
        
    }
}
