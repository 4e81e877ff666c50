/*
 * Keeps the registry of application servers in a cluster and picks which one new logons should go
 * to. A cycle engine started in the constructor calls EngineAction on a fixed period, and that
 * call refreshes the cached assignedServer that GetServerToLogon returns. Unregister, freeze and
 * defreeze also recompute at once, while registration and device-count updates wait for the next
 * pass. Selection either rotates through servers with a shared counter or takes the Normal server
 * with the fewest online devices; Frozen servers are skipped by both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ESPlatform.Platform;
using ESBasic.Threading.Engines;
using ESBasic.Emit.DynamicProxy;
using System.Runtime.CompilerServices;
using ESPlatform.Core;
using ESBasic.Loggers;

namespace ServerCluster
{
    /// <summary>
    /// 集群控制服务
    /// </summary>
    internal class ServerClusterController : IClusterControlService, IEngineActor
    {
        /// <summary>
        /// Registry keyed by ServerID; each EngineAction pass works on a read-only list taken from
        /// it.
        /// </summary>
        protected ESBasic.ObjectManagement.Managers.ObjectManager<string, ApplicationServerInfo> servers;
        /// <summary>
        /// Cached pick from the last EngineAction; null when no server is registered or none is in
        /// Normal state.
        /// </summary>
        private SelneVex.ServerConfiguration assignedServer;
        /// <summary>
        /// Rotation cursor for the Poll policy. It grows on every probe and is reduced modulo the
        /// current server count, so it keeps working as servers come and go.
        /// </summary>
        private long pollCounter = 0;
        private AgileCycleEngine cycleEngine;

        protected IAgileLogger logger;
        private ServerAssignedPolicy assignedPolicy;

        public event ESBasic.CbGeneric<ApplicationServerInfo> ServerRegistered;

        public event ESBasic.CbGeneric<string> ServerUnregistered;

        /// <summary>
        /// The cycle engine reselects the server to log on to every detectSpanInSecs seconds.
        /// </summary>
        public ServerClusterController(ServerAssignedPolicy policy, IAgileLogger agileLogger, int detectSpanInSecs)
        {
            this.servers = new ESBasic.ObjectManagement.Managers.ObjectManager<string, ApplicationServerInfo>();
            this.assignedPolicy = policy;
            this.logger = agileLogger;
            // The engine starts here, so EngineAction begins running on its period as soon as the
            // controller exists; StopEngine halts it.
            this.cycleEngine = new AgileCycleEngine(this);
            this.cycleEngine.DetectSpanInSecs = detectSpanInSecs;
            this.cycleEngine.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IClusterControlService CreateProxy()
        {
            // Wraps this instance in an IClusterControlService proxy whose interceptor is given
            // this controller's logger.
            return DynamicProxyFactory.CreateEfficientAopProxy<IClusterControlService>(this, new ExceptionInterceptor(this.logger));
        }

        private System.DateTime lastAssignTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public System.DateTime GetLastAssignTime()
        {
            return lastAssignTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EngineAction()
        {
            try
            {
                // Stamped at the start of every pass, even one that ends early or throws, so
                // GetLastAssignTime reports when selection last ran.
                this.lastAssignTime = System.DateTime.Now;
                System.Collections.Generic.List<ApplicationServerInfo> a = servers.GetAllReadonly();
                // With no servers the cached pick is cleared; this path returns true like every
                // other path.
                if (a.Count == 0)
                {
                    this.assignedServer = null;
                    return true;
                }

                ApplicationServerInfo b = null;
                if (this.assignedPolicy == ServerAssignedPolicy.Poll)
                {
                    for (int f = 0; f < a.Count; f++)
                    {
                        // The counter advances before each probe, so a pass makes at most a.Count
                        // probes and the next pass starts one slot on. For example, with 3 servers
                        // and the counter at 4, the first probe hits index 5 % 3 = 2; if that
                        // server is Frozen, index 0 is tried next.
                        System.Threading.Interlocked.Increment(ref this.pollCounter);
                        int g = (int)(this.pollCounter % a.Count);
                        if (a[g].State == ApplicationServerState.Normal)
                        {
                            b = a[g];
                            break;
                        }
                    }
                }
                else
                {
                    // Least-loaded policy: the first Normal server becomes the candidate, and a
                    // later Normal one replaces it only when its OnlineDeviceCount is strictly
                    // lower, so ties keep the earlier server. For example, counts 5, 3, 3 pick the
                    // second server.
                    for (int o = 0; o < a.Count; o++)
                    {
                        if (b == null)
                        {
                            if (a[o].State == ApplicationServerState.Normal)
                            {
                                b = a[o];
                            }
                        }
                        else if (a[o].State == ApplicationServerState.Normal && a[o].OnlineDeviceCount < b.OnlineDeviceCount)
                        {
                            b = a[o];
                        }
                    }
                }
                // If every server is Frozen, b stays null and logons get null until one is
                // defrozen.
                this.assignedServer = b;
                return true;
            }
            catch (System.Exception e)
            {
                // Because the assignment comes last, a failure is logged and the previously cached
                // pick stays in place.
                this.logger.Log(e, ResourceCipher.StringTable.GetString(2454), ErrorLevel.Standard);
                return true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelneVex.ServerConfiguration GetServerToLogon()
        {
            // Checks the live registry rather than the cache, so an empty registry yields null
            // whatever the last pass stored.
            if (servers.Count == 0)
                return null;
            return assignedServer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RegisterServer(ApplicationServerInfo a)
        {
            // No recompute happens here, so a new server is not handed out until the next engine
            // pass; the event fires after the add.
            servers.Add(a.ServerID, a);
            if (this.ServerRegistered != null)
            {
                this.ServerRegistered(a);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UnregisterServer(string serverID)
        {
            servers.Remove(serverID);
            // Recomputes before raising the event, so the removed server stops being handed out
            // before listeners hear of it.
            this.EngineAction();
            if (null != this.ServerUnregistered)
            {
                this.ServerUnregistered(serverID);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsServerOnline(string serverID)
        {
            return servers.Contains(serverID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreezeServer(string serverID)
        {
            ApplicationServerInfo a = servers.Get(serverID);
            if (a != null)
            {
                // The recompute right after freezing makes the frozen server drop out of selection
                // at once.
                a.SetState(ApplicationServerState.Frozen);
                this.EngineAction();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DefreezeServer(string serverID)
        {
            ApplicationServerInfo a = servers.Get(serverID);
            if (a == null)
                return;
            // Only a Frozen server is switched back to Normal; other states are left alone and no
            // recompute runs.
            if (a.State != ApplicationServerState.Frozen)
                return;
            a.SetState(ApplicationServerState.Normal);
            this.EngineAction();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveServer(string serverID)
        {
            // Behaves exactly like UnregisterServer, including the recompute and the
            // ServerUnregistered event.
            this.UnregisterServer(serverID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateOnlineDeviceCount(string serverID, int deviceCount)
        {
            ApplicationServerInfo a = servers.Get(serverID);
            if (a == null)
                return;
            // The new count affects the least-loaded choice only at the next engine pass.
            a.LastUpdateTime = DateTime.Now;
            a.OnlineDeviceCount = deviceCount;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ApplicationServerInfo GetServer(string serverID)
        {
            return servers.Get(serverID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ApplicationServerInfo> GetAllServers()
        {
            return servers.GetAllReadonly();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopEngine()
        {
            this.cycleEngine.Stop();
        }


    }
}
