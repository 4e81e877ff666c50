/*
 * Helpers for local addresses, stream reads and interface MTU. GetIPList resolves this machine's
 * own host name through DNS and returns its addresses as strings, optionally filtered by family,
 * and GetFirstIP builds on the IPv4 list. ReceiveData fills a buffer from a stream until exactly
 * the requested count has arrived. GetMinMTU scans the network interfaces for the smallest IPv4
 * MTU, and IsIPAddress tests text against a pattern loaded from embedded text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using EmbeddedTextCodec;

namespace SelneVex
{
    public static class NetworkHelper
    {
        public static List<string> GetIPList()
        {
            IPAddress[] addressList = (IPAddress[])Dns.GetHostAddresses(Dns.GetHostName());
            List<string> list = new List<string>();
            foreach (IPAddress iPAddress in addressList)
            {
                list.Add(iPAddress.ToString());
            }
            return list;
        }

        public static List<string> GetIPList(AddressFamily family)
        {
            IPAddress[] addressList = (IPAddress[])Dns.GetHostAddresses(Dns.GetHostName());
            List<string> list = new List<string>();
            foreach (IPAddress iPAddress in addressList)
            {
                if (iPAddress.AddressFamily == family)
                {
                    list.Add(iPAddress.ToString());
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the first IPv4 address in DNS order, or null if the host has none.
        /// </summary>
        public static string GetFirstIP()
        {
            List<string> list = NetworkHelper.GetIPList(AddressFamily.InterNetwork);
            bool flag = (list.Count == 0);
            if (flag)
            {
                return null;
            }
            return list[0];
        }

        public static byte[] ReceiveData(Stream stream, int size)
        {
            byte[] array = new byte[size];
            NetworkHelper.ReceiveData(stream, array, 0, size);
            return array;
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so this loops, moving the index
        /// forward and shrinking the request; for size 10 and reads of 6 then 4, it asks for 10
        /// bytes, then for 4 at offset+6.
        /// </summary>
        public static void ReceiveData(Stream stream, byte[] buff, int offset, int size)
        {
            int readCount = 0;
            int totalRead = 0;
            int index = offset;
            while (totalRead < size)
            {
                int remaining = size - totalRead;
                readCount = stream.Read(buff, index, remaining);
                // A read of 0 means the stream has ended, so the remaining bytes can never arrive.
                bool closed = readCount == 0;
                if (closed)
                {
                    throw new IOException(EmbeddedTextLoader.ReadEmbeddedString(12882));
                }
                index += readCount;
                totalRead += readCount;
            }
        }

        /// <summary>
        /// Starts from 65535 and lowers the value for each interface. With IPv4 MTUs of 1500 and
        /// 1400 it returns 1400, and if no interface reports IPv4 properties it returns 65535.
        /// </summary>
        public static ushort GetMinMTU()
        {
            ushort result;
            try
            {
                int num = 65535;
                NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface networkInterface in allNetworkInterfaces)
                {
                    // Tunnel interfaces are skipped, and an interface whose properties throw is
                    // ignored rather than stopping the scan.
                    bool flag = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
                    if (!flag)
                    {
                        try
                        {
                            IPInterfaceProperties iPProperties = networkInterface.GetIPProperties();
                            IPv4InterfaceProperties iPv4Properties = iPProperties.GetIPv4Properties();
                            bool flag2 = iPv4Properties != null;
                            if (flag2)
                            {
                                num = Math.Min(num, iPv4Properties.Mtu);
                            }
                        }
                        catch { }
                    }
                }
                result = (ushort)num;
            }
            catch (Exception)
            {
                // Fallback used when listing the interfaces itself throws.
                result = 576;
            }
            return result;
        }

        public static bool IsIPAddress(string txt)
        {
            return Regex.IsMatch(txt, EmbeddedTextLoader.ReadEmbeddedString(14578));
        }
    }
}
