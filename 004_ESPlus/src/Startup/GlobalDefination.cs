/*
 * StartupContext fills static process-wide values once, in its static constructor: a random
 * number, the first local IP reported by NetworkHelper, and the executable's path. MSideHelper
 * keeps a two-way map between each ClientType and a string prefix, and uses it to build and take
 * apart login IDs of the form prefix plus user ID. ParseLoginID, GetUserID and GetClientType only
 * take the first two characters as a prefix when the second is '#'. ConstructLoginID does the
 * reverse, and GetLoginIDList lists every mapped prefix in front of one ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Net.Security;
using ESBasic.ObjectManagement.Cache;
using SelneVex;
using System.Runtime.CompilerServices;

namespace Startup
{
    internal static class StartupContext
    {
        internal static string LocalIp;
        internal static string DefaultText;
        internal static string AppPath;
        internal static int RandomPort;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static StartupContext()
        {
            // Defaults are set first so that any field the try block does not reach keeps an empty
            // string or zero instead of null.
            LocalIp = "";
            DefaultText = "";
            AppPath = "";
            RandomPort = 0;

            try
            {
                Random random = new Random();
                // Random.Next's upper bound is exclusive, so RandomPort lies in 1000000..4999999.
                RandomPort = random.Next(1000000, 5000000);
                LocalIp = NetworkHelper.GetFirstIP();
                // A null result leads to one more call; if that is also null, LocalIp stays null.
                if (LocalIp == null)
                {
                    LocalIp = NetworkHelper.GetFirstIP();
                }

                // The friendly name is appended straight to the base directory, which ends with a
                // separator.
                AppPath = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName;
            }
            catch (Exception)
            {
            }
        }
    }
}

namespace SelneVex
{
    public static class MSideHelper
    {
        /// <summary>
        /// Linux is set as the default in the static constructor.
        /// </summary>
        internal static ClientType DefaultClientType;
        private static BidirectionalMapping<ClientType, string> clientTypeMapping;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static MSideHelper()
        {
            DefaultClientType = ClientType.Linux;
            clientTypeMapping = new BidirectionalMapping<ClientType, string>();
            // Each of the five client types gets a prefix made by formatting one table string with
            // a different integer.
            clientTypeMapping.Add(ClientType.DotNET, string.Format(ResourceCipher.StringTable.nyHasm2uXY(16868), 1));
            clientTypeMapping.Add(ClientType.Android, string.Format(ResourceCipher.StringTable.nyHasm2uXY(16868), 2));
            clientTypeMapping.Add(ClientType.IOS, string.Format(ResourceCipher.StringTable.nyHasm2uXY(16868), 4));
            clientTypeMapping.Add(ClientType.Linux, string.Format(ResourceCipher.StringTable.nyHasm2uXY(16868), 9));
            clientTypeMapping.Add(ClientType.WebSocket, string.Format(ResourceCipher.StringTable.nyHasm2uXY(16868), 3));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IList<ClientType> GetAllClientTypes()
        {
            return clientTypeMapping.GetAllT1ListCopy();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ConstructLoginID(string userID, ClientType clientType)
        {
            // A user that NetServer reports as a server user gets one fixed string from the table,
            // whatever the client type.
            bool flag = NetServer.IsServerUser(userID);
            if (flag)
            {
                return ResourceCipher.StringTable.nyHasm2uXY(2232);
            }

            // Only the five types added in the static constructor are mapped, so any other
            // ClientType value throws here.
            bool flag2 = !MSideHelper.clientTypeMapping.ContainsT1(clientType);
            if (flag2)
            {
                throw new Exception(ResourceCipher.StringTable.nyHasm2uXY(16880));
            }

            return MSideHelper.clientTypeMapping.GetT2(clientType) + userID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ParseLoginID(string loginID, out ClientType? clientType)
        {
            // clientType stays null unless a mapped prefix is found.
            clientType = default(ClientType?);
            if (string.IsNullOrEmpty(loginID) || loginID.Length < 2)
            {
                return loginID;
            }

            // Example: "x#42" passes this check, gives prefix "x#" and returns "42"; if "x#" is
            // not mapped, "42" is still returned with a null type.
            if (loginID[1] != '#')
            {
                return loginID;
            }

            string prefix = loginID.Substring(0, 2);
            string userID = loginID.Substring(2);
            bool flag = MSideHelper.clientTypeMapping.ContainsT2(prefix);
            if (flag)
            {
                clientType = new ClientType?(MSideHelper.clientTypeMapping.GetT1(prefix));
            }

            return userID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> GetLoginIDList(string loginID)
        {
            List<string> list = new List<string>();
            // Gives one candidate login ID for each mapped prefix, without checking whether
            // loginID already carries a prefix.
            foreach (string prefix in MSideHelper.clientTypeMapping.GetAllT2ListCopy())
            {
                list.Add(prefix + loginID);
            }

            return list;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetUserID(string loginID)
        {
            ClientType? clientType;
            // The client type is discarded; an ID without a recognized "?#" form comes back
            // unchanged.
            string userID = MSideHelper.ParseLoginID(loginID, out clientType);
            return userID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ClientType? GetClientType(string loginIDOrUserID)
        {
            // Makes the same checks as ParseLoginID, so a plain user ID with no '#' second
            // character yields null.
            if (string.IsNullOrEmpty(loginIDOrUserID) || loginIDOrUserID.Length < 2)
            {
                return default(ClientType?);
            }

            if (loginIDOrUserID[1] != '#')
            {
                return default(ClientType?);
            }

            string text = loginIDOrUserID.Substring(0, 2);
            if (MSideHelper.clientTypeMapping.ContainsT2(text))
            {
                return new ClientType?(MSideHelper.clientTypeMapping.GetT1(text));
            }

            return default(ClientType?);
        }
    }
}
