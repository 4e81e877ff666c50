/*
 * Pairs two client types and checks whether a pair is already in a list, regardless of the order
 * of the two devices.
 */
using System.Collections.Generic;

namespace SelneVex
{
    public class DevicePair
    {        
        public ClientType Device1 { get; set; }
        public ClientType Device2 { get; set; }

        /// <summary>
        /// A null or empty list accepts any pair; otherwise (A,B) is rejected when the list holds
        /// (A,B) or (B,A).
        /// </summary>
        internal static bool IsUniquePair(List<DevicePair> list, ClientType device1, ClientType device2)
        {
            if (list == null || list.Count == 0)
            {
                return true;
            }
            foreach(var pair in list)
            {
                if (pair.Device1 == device1 && pair.Device2 == device2)
                {
                    return false;
                }
                if (pair.Device2 == device1 && pair.Device1 == device2)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
