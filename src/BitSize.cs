/*
 * Attribute that tags public properties and fields with a byte size and an optional group name.
 * Calculate adds up the sizes of the tagged members whose group is listed, so record lengths come
 * from the tagged type itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DORVINIX.SAT.Alnedex.FirmwarePackageApi
{
    public class BitSize : Attribute
    {
        public uint Size { get; }
        public string GroupName { get; }

        public BitSize(uint size, string groupName = null)
        {
            Size      = size;
            GroupName = groupName;
        }

        /// <summary>
        /// Group matching uses Contains, so a null element selects ungrouped members: {null} counts
        /// only those, {null, "v6"} counts both kinds, and an empty array gives 0.
        /// </summary>
        public static uint Calculate(Type metaType, string[] bitSizeGroups)
        {
            return
                SumSizes(
                    GetBitSizeItems(metaType)
                        .Where(a => bitSizeGroups.Contains(a.GroupName)).Select(a => a.Size));
        }

        private static IEnumerable<BitSize> GetBitSizeItems(Type metaType)
        {
            IEnumerable<BitSize> bp =
                metaType.GetProperties().Select(p => p.GetCustomAttribute<BitSize>())
                    .Where(a => a != null);
            IEnumerable<BitSize> fp =
                metaType.GetFields().Select(p => p.GetCustomAttribute<BitSize>())
                    .Where(a => a != null);
            return bp.Concat(fp);
        }

        private static uint SumSizes(IEnumerable<uint> sizes)
        {
            return
                sizes.Aggregate(0U, (aggregating, current) => aggregating + current);

        }
    }
}
