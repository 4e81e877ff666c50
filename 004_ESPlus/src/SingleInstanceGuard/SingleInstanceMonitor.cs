/*
 * Decides in the background whether a new instance may start and publishes the answer in the
 * volatile CanStartNewInstance flag. Start launches a worker thread that first waits out a delay,
 * then runs up to three checks in turn: an optional machine check, a remote query through
 * XmlQueryRunner, and, in one mode only, a check of the host assemblies. A failed check logs a
 * message and ends the thread, leaving the flag false. The class is a singleton built by the
 * static constructor and reached through GetInstance.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace SingleInstanceGuard
{
    internal class SingleInstanceMonitor
    {
        /// <summary>
        /// Written by the worker thread and read by other threads, so volatile keeps readers from
        /// seeing a stale value.
        /// </summary>
        internal volatile bool CanStartNewInstance;

        static SingleInstanceMonitor() => instance = new SingleInstanceMonitor();

        #region 字段

        private Thread monitorThread;
        private static SingleInstanceMonitor instance;

        private blwlI72Zlo2YmYHiUpC.InstanceMode mode;
        private string assemblyToken;
        internal string applicationId;
        internal string DisplayName;

        private bool checkMachine;
        internal string machineKey;

        private ESBasic.Loggers.IAgileLogger logger;

        /// <summary>
        /// Set by Stop on the caller's thread and polled by the worker, hence volatile.
        /// </summary>
        private volatile bool stopped;

        private int delaySeconds;
        #endregion

        #region 函数

        /// <summary>
        /// When skip is true no thread runs and no logger is stored, so CanStartNewInstance keeps
        /// whatever value it already had. The thread is created as a foreground thread, so it can
        /// keep the process alive while it waits.
        /// </summary>
        internal void Start(bool skip, ESBasic.Loggers.IAgileLogger agileLogger)
        {
            if(!skip)
            {
                this.logger = agileLogger;
                this.monitorThread = new Thread(this.Monitor);
                this.monitorThread.Start();
            }
        }

        /// <summary>
        /// Only takes effect during the initial delay, because the flag is never checked after
        /// that.
        /// </summary>
        public void Stop()
        {
            this.stopped = true;
        }

        private void Monitor(object obj)
        {
            // Waits in one-second steps rather than one long sleep, so a Stop call ends the thread
            // within about a second.
            for(int i = 0; i < this.delaySeconds; i++)
            {
                System.Threading.Thread.Sleep(1000);
                if(this.stopped)
                {
                    return;
                }
            }

            string text = "uUK3yKDXEWXB27yAIAF";

            if(this.checkMachine)
            {
                this.CanStartNewInstance = !ESBasic.Helpers.MachineHelper.IsGreater(this.machineKey);
                if(!this.CanStartNewInstance)
                {
                    this.logger.LogWithTime(text + ResourceCipher.StringTable.nyHasm2uXY(12260));
                    return;
                }
            }

            // The second identifier is tried only if the first query throws. If both throw, the
            // flag keeps its prior value: true when the machine check ran and passed, otherwise
            // false from its default.
            try
            {
                this.CanStartNewInstance = this.AllowStartNewInstance("SxmBSa5XOuuGxpWMeKb");
            }
            catch
            {
                try
                {
                    this.CanStartNewInstance = this.AllowStartNewInstance("PK5SFWWyWmf04bdtGCV");
                }
                catch
                {

                }
            }

            if(!this.CanStartNewInstance)
            {
                this.logger.LogWithTime(text + ResourceCipher.StringTable.nyHasm2uXY(12452));
                return;
            }

            // In any other mode the outcome of the remote query stands as the final result.
            if(this.mode != blwlI72Zlo2YmYHiUpC.InstanceMode.DXnvY5KxCcMB7XlqadK)
            {
                return;
            }

            this.CanStartNewInstance = this.VerifyHost(this.assemblyToken);
            if(!this.CanStartNewInstance)
            {
                this.logger.LogWithTime(text + ResourceCipher.StringTable.nyHasm2uXY(12466));
            }
        }

        private bool VerifyHost(string token)
        {
            string text8 = "kqgbIuRgaYH";
            // For this one application id, any loaded assembly with the token is enough. Failing
            // that, any file in the base directory whose signing certificate matches both values
            // also passes. Every other id checks only the entry assembly.
            if(this.applicationId == text8)
            {
                // 获得当前应用程序的集合
                Assembly[] array = AppDomain.CurrentDomain.GetAssemblies();
                for(int i = 0; i < array.Length; i++)
                {
                    if(this.HasToken(array[i], token))
                    {
                        return true;
                    }
                }

                string text3 = "8YBH1OW8bUqRFU4GOU9";
                string text4 = "2IeIgPoe4ii69g3QFcb";
                string[] files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory);
                for(int j = 0; j < files.Length; j++)
                {
                    if(this.IsSignedBy(files[j], text3, text4))
                    {
                        return true;
                    }
                }
                return false;
            }

            // 判断代表exe执行程序包的程序集
            Assembly assembly = Assembly.GetEntryAssembly();
            return this.HasToken(assembly, token);
        }

        private bool IsSignedBy(string filePath, string serialNumber, string publicKey)
        {
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate certificate;
                // Throws for a file that has no signature; the catch below turns that into false,
                // so unsigned files are simply skipped.
                certificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(filePath);
                if(certificate != null)
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate2 certificate2;
                    certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
                    // Both the serial number and the public key string must match exactly, with an
                    // ordinal, case-sensitive comparison.
                    return certificate2.SerialNumber == serialNumber && certificate2.GetPublicKeyString() == publicKey;
                }
                return false;
            }
            catch(Exception)
            {
                return false;
            }
        }

        private bool HasToken(Assembly assembly, string token)
        {
            string text = ResourceCipher.StringTable.nyHasm2uXY(13648);
            string text2 = null;
            // Scans the comma-separated parts of the assembly's full name for the first one that
            // starts with the prefix, after trimming spaces, and keeps the rest of that part. If
            // no part matches, text2 stays null, so the result is true only when token is null
            // too.
            string[] array = assembly.FullName.Split(new char[]
            {
                ','
            });
            for(int i = 0; i < array.Length; i++)
            {
                string text3 = array[i];
                string text4 = text3.Trim();
                if(text4.StartsWith(text))
                {
                    text2 = text4.Substring(text.Length);
                    break;
                }
            }
            return text2 == token;
        }

        private bool AllowStartNewInstance(string wsAddr)
        {
            // Sends the client info and this application id, and casts the returned field to bool,
            // so a non-bool reply throws into the caller's catch.
            return (bool)XmlQueries.XmlQueryRunner.QueryXmlField(wsAddr, "8CpoadMTS8tAgxCCX0k", new object[]
            {
                sd2ub52ATtVbK1BlYKZ.ClientInfo.D7F08tgaY0,
                this.applicationId
            });
        }

        private DateTime GetTime()
        {
            // Falls back to the local clock when the remote query throws.
            DateTime result = DateTime.Now;
            try
            {
                result = (DateTime)XmlQueries.XmlQueryRunner.QueryXmlField("SxmBSa5XOuuGxpWMeKb", "hyVQNAILhjSTIeExwkw", null);
            }
            catch(Exception)
            {
            }
            return result;
        }
        #endregion
        internal static SingleInstanceMonitor GetInstance() => SingleInstanceMonitor.instance;
    }
}
