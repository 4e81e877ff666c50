/*
 * Keeps an IP address string and a port, treats two instances as equal when both match, and builds
 * a System.Net.IPEndPoint from them on first request. The IPAddress setter trims the text, so
 * equality, hashing and parsing all see the trimmed form. Equals, GetHashCode and the == operator
 * agree, so instances can serve as dictionary keys.
 */
using System;
using System.Net;
using ESBasic.NetUtil;
using ESBasic.Helpers;

namespace SelneVex
{
    /// <summary>
    /// 保持ip和port
    /// </summary>
    [Serializable]
    public sealed class AgileIPE : IEquatable<AgileIPE>
    {
        private string ip;
        private int port;

        /// <summary>
        /// Cached endpoint, either set directly by the IPEndPoint constructor or parsed on the
        /// first read of the IPEndPoint property, then reused on later reads.
        /// </summary>
        private IPEndPoint endPoint;

        public AgileIPE()
        {
        }

        public AgileIPE(string ip, int port)
        {
            this.IPAddress = ip;
            this.port = port;
        }

        public AgileIPE(IPEndPoint endPoint)
            : this(endPoint.Address.ToString(), endPoint.Port)
        {
            // Keeps the caller's endpoint so the IPEndPoint property returns it without parsing
            // the address string.
            this.endPoint = endPoint;
        }

        public string IPAddress
        {
            get
            {
                return ip;
            }
            set
            {
                ip = value;
                if (ip != null)
                {
                    ip = ip.Trim();
                }
            }
        }

        public int Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        public IPEndPoint IPEndPoint
        {
            get
            {
                while (true)
                {
                    // Parsed on the first read only; IPAddress.Parse throws if ip is null or not a
                    // valid address.
                    if (endPoint == null)
                    {
                        endPoint = new IPEndPoint(System.Net.IPAddress.Parse(ip), port);
                    }

                    if (null != endPoint)
                    {
                        break;
                    }
                }

                return endPoint;
            }
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}", this.ip, this.port);
        }

        public bool Equals(AgileIPE other)
        {
            bool flag;
            while (true)
            {
                // A null other gives false; otherwise the address strings are compared by ordinal,
                // case-sensitive value, together with the port.
                flag = other == null;
                if (flag)
                {
                    break;
                }
                flag = false;
                if (!flag)
                {
                    return (ip == other.ip) && (port == other.port);
                }
            }
            flag = false;
            return flag;                                                
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            var other = obj as AgileIPE;
            if (other != (AgileIPE)null)
            {
                result = Equals(other);
            }
            return result;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-add wrap on overflow instead of throwing; equal ip
                // and port always yield the same hash, matching Equals.
                return ((ip == null ? 0 : ip.GetHashCode()) * 31) + port;
            }
        }

        public static bool operator ==(AgileIPE a, AgileIPE b)
        {
            bool result = false;
            // Two null references are equal and exactly one null is unequal, so Equals is never
            // called with a null argument from here.
            if (object.ReferenceEquals(a, null))
            {
                result = object.ReferenceEquals(b, null);
            }
            else
            {
                if ((object)b != null)
                {
                    result = a.Equals(b);
                }
            }
            return result;
        }

        public static bool operator !=(AgileIPE a, AgileIPE b)
        {
            return !(a == b);
        }
    }
}
