/*
 * Static helpers for the local host's addresses, exact-length stream reads, the smallest IPv4 MTU
 * across interfaces and an address-format check by regular expression. The address lists come from
 * a DNS lookup of the machine's own name, and GetFirstIP narrows them to IPv4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using ResourceCipher;

namespace SelneVex
{
	public static class NetworkHelper
	{
		public static List<string> GetIPList()
		{
			IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
			List<string> list = new List<string>();
			IPAddress[] array = hostAddresses;
			foreach (IPAddress iPAddress in array)
			{
				list.Add(iPAddress.ToString());
			}
			return list;
		}

		public static List<string> GetIPList(AddressFamily family)
		{
			IPAddress[] hostAddresses = Dns.GetHostAddresses(Dns.GetHostName());
			List<string> list = new List<string>();
			IPAddress[] array = hostAddresses;
			foreach (IPAddress iPAddress in array)
			{
				if (iPAddress.AddressFamily == family)
				{
					list.Add(iPAddress.ToString());
				}
			}
			return list;
		}

		public static string GetFirstIP()
		{
			// Returns null rather than throwing when the host has no IPv4 address.
			List<string> iPList = GetIPList(AddressFamily.InterNetwork);
			if (iPList.Count == 0)
			{
				return null;
			}
			return iPList[0];
		}

		public static byte[] ReceiveData(Stream stream, int size)
		{
			byte[] buff = new byte[size];
			ReceiveData(stream, buff, 0, size);
			return buff;
		}

		public static void ReceiveData(Stream stream, byte[] buff, int offset, int size)
		{
			int readCount = 0;
			int position = offset;
			// Loops because Stream.Read may return fewer bytes than asked; for example, size 10
			// with reads of 6 and then 4 fills offset through offset+9. A zero read means the
			// stream ended early, so it throws an IOException.
			while (readCount < size)
			{
				int count = stream.Read(buff, position, size - readCount);
				if (count == 0)
				{
					throw new IOException(StringTable.GetString(9646));
				}
				position += count;
				readCount += count;
			}
		}

		public static ushort GetMinMTU()
		{
			try
			{
				// Starts at the largest ushort so the cast below cannot overflow, and stays 65535
				// if no interface reports IPv4 properties. Tunnel interfaces are skipped and
				// per-interface errors are ignored, while an error listing the interfaces yields
				// 576.
				int num = 65535;
				NetworkInterface[] allNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				NetworkInterface[] array = allNetworkInterfaces;
				foreach (NetworkInterface networkInterface in array)
				{
					if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
					{
						continue;
					}
					try
					{
						IPv4InterfaceProperties iPv4Properties = networkInterface.GetIPProperties().GetIPv4Properties();
						if (iPv4Properties != null)
						{
							num = Math.Min(num, iPv4Properties.Mtu);
						}
					}
					catch
					{
					}
				}
				ushort result = (ushort)num;
				return result;
			}
			catch (Exception)
			{
				return 576;
			}
		}

		public static bool IsIPAddress(string txt)
		{
			return Regex.IsMatch(txt, StringTable.GetString(16278));
		}
	}
}
