/*
 * Describes a network endpoint as a trimmed IP string and a port, and compares endpoints by those
 * two values. The IPEndPoint property turns them into a real endpoint the first time it is read
 * and keeps that object. Equals, GetHashCode and the == and != operators all rest on the same pair
 * of fields, so they agree with each other.
 */
using System;
using System.Net;

namespace SelneVex
{
    /// <summary>
    /// 敏捷的IPEndPoint
    /// </summary>
    /// <remarks>
    /// 尽可能减少内存占用。
    /// </remarks>
    [Serializable]
    public sealed class AgileIPE : IEquatable<AgileIPE>
    {
        /// <summary>
        /// IP地址字符串
        /// </summary>
        string ipAddress;
        public string IPAddress
        {
            get { return ipAddress; }
            set
            {
                ipAddress = value;
                if (ipAddress != null)
                {
                    ipAddress = ipAddress.Trim();
                }
            }
        }

        /// <summary>
        /// 端口
        /// </summary>
        int port;
        public int Port
        {
            get { return port; }
            set { port = value; }
        }


        private IPEndPoint ipEndPoint;

        public IPEndPoint IPEndPoint
        {
            get
            {
                // The first read parses the string, and it throws if the address is null or not a
                // valid IP. The cached object is kept, so later changes to IPAddress or Port do
                // not reach it.
                while (ipEndPoint == null)
                {
                    ipEndPoint = new IPEndPoint(System.Net.IPAddress.Parse(this.ipAddress), this.port);
                }
                return ipEndPoint;
            }
        }

        public override string ToString()
        {
            return string.Format("IP=[{0}],Port=[{1}]", this.ipAddress, this.port);
        }

        public bool Equals(AgileIPE other)
        {
            // Compares the address strings ordinally, with case counting, and then the ports. A
            // null argument gives false.
            return (object)other == null ? false : (this.ipAddress == other.ipAddress && this.port == other.port);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as AgileIPE);
        }

        public override int GetHashCode()
        {
            // A null address adds 0, so the hash is just the port.
            return (this.ipAddress == null ? 0 : this.ipAddress.GetHashCode()) ^ this.port;
        }

        public static bool operator ==(AgileIPE a, AgileIPE b)
        {
            // The casts to object stop these null checks from calling this operator again.
            if ((object)a == null)
            {
                return ((object)b == null);
            }
            if ((object)b == null)
            {
                return false;
            }
            return a.Equals(b);
        }

        public static bool operator !=(AgileIPE a, AgileIPE b)
        {
            return !(a == b);
        }
    }
}
