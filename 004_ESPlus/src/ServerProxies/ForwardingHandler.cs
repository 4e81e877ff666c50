/*
 * Wraps a customize handler, a basic handler and a contacts manager so that each forwarded call is
 * recorded in one InfoHandleTracker. SetHandlers supplies the targets. Each method opens a record
 * with BeginRecord and calls its target. If the target throws, the method marks the error and
 * rethrows. It ends the record in finally, so the record leaves the pending pool whether the call
 * succeeds or fails. The contact lookups return an empty list when no contacts manager is set.
 * OnUserOffline does nothing.
 */
using System.Collections.Generic;
using ESPlus.Application.CustomizeInfo;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.Contacts.Server;

using ESPlus.Application;
using ESPlus.Application.Basic.Server;
using ESPlus.Application.Basic;

using ESBasic.ObjectManagement.Managers;
using ESBasic.Security;
using SelneVex;
using ESPlus.Advanced;
using DiagnosticsTracking;
using System.Runtime.CompilerServices;

namespace ServerProxies
{
    /// <summary>
    /// 包装自定义信息处理接口，添加诊断功能。
    /// </summary>
    internal class ForwardingHandler : ICustomizeHandler, IBasicHandler, IContactsManager
    {
        /// <summary>
        /// There is one tracker per forwarder, and GetInfoTracker exposes it so its pending records
        /// and statistics can be read.
        /// </summary>
        private InfoHandleTracker diagnosticsViewerImpl = new InfoHandleTracker();
        private ICustomizeHandler handlerForCustomize;
        private IBasicHandler handlerForBasic;
        private IContactsManager handlerForContact;

        [MethodImpl(MethodImplOptions.NoInlining)] internal InfoHandleTracker GetInfoTracker() => this.diagnosticsViewerImpl;

        /// <summary>
        /// The targets are stored without checks. Only the contact methods test for null, so a null
        /// customize or basic handler makes its calls throw, and the tracker records that as an
        /// error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetHandlers(ICustomizeHandler customizeHandler, IBasicHandler basicHandler, IContactsManager contactsManager)
        {    
            this.handlerForBasic = basicHandler;
            this.handlerForCustomize = customizeHandler;
            this.handlerForContact = contactsManager;
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public void HandleInformation(string senderName, ClientType senderType, int informationType, byte[] infoBytes)
        {
            int informationID = 0;
            // informationType becomes the statistics key. BeginRecord returns a fresh record ID,
            // which always replaces the initial 0.
            informationID = this.diagnosticsViewerImpl.BeginRecord(informationType, InformationStyle.Common);

            bool hasError = false;
            try
            {
                this.handlerForCustomize.HandleInformation(senderName, senderType, informationType, infoBytes);
            }
            catch
            {
                // The bare throw rethrows the original exception with its stack. hasError makes
                // EndRecord count the call as failed.
                hasError = true;
                throw;
            }           
            finally
            {
                // finally runs after either a return or a throw, so the record opened above is
                // always ended.
                this.diagnosticsViewerImpl.EndRecord(informationID, hasError);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public byte[] HandleQuery(string senderName, ClientType senderType, int informationType, byte[] infoBytes)
        {
            int informationID = 0;
            informationID = this.diagnosticsViewerImpl.BeginRecord(informationType, InformationStyle.Query);

            bool hasError = false;
            try
            {
                // Because the return sits inside try, the finally runs after the handler's result
                // is produced but before the caller receives it.
                return this.handlerForCustomize.HandleQuery(senderName, senderType, informationType, infoBytes);
            }
            catch
            {
                hasError = true;
                throw;
            }
            finally
            {
                this.diagnosticsViewerImpl.EndRecord(informationID, hasError);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public bool VerifyUser(ClientType senderType, string userName, string password, string clientIP, out string message)
        {
            // The constant goes in as the information type, so verification calls collect under
            // their own statistics key. The variable is then reused for the returned record ID:
            // -10000 goes in and the next sequence number comes out.
            int operationID = -10000;
            operationID = this.diagnosticsViewerImpl.BeginRecord(operationID, InformationStyle.LoginOrQueryBeforeLogin);

            bool hasError = false;
            try
            {
                return this.handlerForBasic.VerifyUser(senderType, userName,password, clientIP, out message);
            }
            catch
            {
                hasError = true;
                throw;
            } 
            finally
            {
                this.diagnosticsViewerImpl.EndRecord(operationID, hasError);
            }            
        }
        [MethodImpl(MethodImplOptions.NoInlining)] public string HandleQueryBeforeLogin(AgileIPE sender, int infoType, string info)
        {
            // This uses the same pattern with a different key, so pre-login queries are counted
            // apart from verification even though both use the LoginOrQueryBeforeLogin style.
            int operationID = -10006;
            operationID = this.diagnosticsViewerImpl.BeginRecord(operationID, InformationStyle.LoginOrQueryBeforeLogin);

            bool hasError = false;
            try
            {
                return this.handlerForBasic.HandleQueryBeforeLogin(sender, infoType, info);
            }
            catch
            {
                hasError = true;
                throw;
            }
            finally
            {
                this.diagnosticsViewerImpl.EndRecord(operationID, hasError);
            }  
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetGroupMemberList(string groupName)
        {
            int operationID = -10004;
            operationID = this.diagnosticsViewerImpl.BeginRecord(operationID, InformationStyle.GetGroupMembers);

            bool hasError = false;
            try
            {
                // With no contacts manager, an empty list is returned. The finally still ends the
                // record, so the call counts as successful.
                if (this.handlerForContact == null)
                {
                    return new List<string>();
                }
                return this.handlerForContact.GetGroupMemberList(groupName);
            }
            catch
            {
                hasError = true;
                throw;
            }
            finally
            {
                this.diagnosticsViewerImpl.EndRecord(operationID, hasError);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)] public List<string> GetContacts(string userName)
        {
            int operationID = -10005;
            operationID = this.diagnosticsViewerImpl.BeginRecord(operationID, InformationStyle.GetFriendsList);

            bool hasError = false;
            try
            {
                // The same empty-list fallback applies here, and it is recorded under its own key.
                if (this.handlerForContact == null)
                {
                    return new List<string>();
                }
                return this.handlerForContact.GetContacts(userName);
            }
            catch
            {
                hasError = true;
                throw;
            }
            finally
            {
                this.diagnosticsViewerImpl.EndRecord(operationID, hasError);
            }
        }

        /// <summary>
        /// The body is empty: going offline opens no record and reaches no target.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnUserOffline(string userName)
        {            
            
        }
    }
}
