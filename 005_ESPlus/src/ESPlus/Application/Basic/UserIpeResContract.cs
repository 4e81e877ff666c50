/*
 * Reply carrying an IP string and a port number; both accessors store and return values exactly as
 * given.
 */
using ESPlus.Serialization;
using System.Runtime.CompilerServices;

namespace ESPlus.Application.Basic
{
    public class UserIpeResContract
    {
        string ip;
        /// <summary>
        /// No range check is applied, so any int is kept, including negatives or values above
        /// 65535.
        /// </summary>
        int port;
        public string IP
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get{
                return ip;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set{
                ip = value;
            }
        }
        public int Port
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get{
                return port;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set{
                port = value;
            }
        }
    }
}
