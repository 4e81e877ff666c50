/*
 * Writes a timestamped log line for each connection-lifecycle and session event raised by two
 * injected objects. The three setters store a connection-settings object, an IBasicOutter and a
 * logger. SubscribeEvents then attaches one handler per event. Each handler reads a fixed embedded
 * text by its number and passes it to the logger's LogWithTime.
 */
using System.Net;
using SelneVex.Core;
using ESBasic.Loggers;
using ESBasic;
using ESPlus.Application.Basic.Passive;
using EmbeddedTextCodec;



namespace App.Monitoring
{
    internal class BasicMessenger
    {
        /// <summary>
        /// Raises the interruption, rebuild and invalid-message events; it must be assigned through
        /// SetConnection before SubscribeEvents runs.
        /// </summary>
        Connection.ListenSettings mBasicOutter;
        /// <summary>
        /// Raises the push-out and kick-out events; it is assigned through SetBasicOutter.
        /// </summary>
        IBasicOutter _outter;
        IAgileLogger mLogger;

        public void SetBasicOutter(IBasicOutter a)
        {
            this._outter = a;
        }


        public void SetConnection(Connection.ListenSettings a)
        {
            this.mBasicOutter = a;
        }

        public void SetLogger(IAgileLogger a)
        {
            this.mLogger = a;
        }


        /// <summary>
        /// Dereferences mBasicOutter and _outter, so SetConnection and SetBasicOutter must be
        /// called first. The handlers use mLogger, so SetLogger must run before any event fires.
        /// Each call adds another set of handlers, so calling this twice logs every event twice.
        /// </summary>
        public void SubscribeEvents()
        {
            this.mBasicOutter.ConnectionRebuildStart += new ESBasic.CbGeneric(mBasicOutter_ConnectionRebuildStart);
            this.mBasicOutter.ConnectionInterrupted += new ESBasic.CbGeneric(mBasicOutter_ConnectionInterrupted);
            this.mBasicOutter.ConnectionRebuildFailure += new ESBasic.CbGeneric(mBasicOutter_ConnectionRebuildFailure);
            this.mBasicOutter.ConnectionRebuildSucceed += new ESBasic.CbGeneric(mBasicOutter_ConnectionRebuildSucceed);
            this.mBasicOutter.ConnectionRebuilded += new ESBasic.CbGeneric<IServer>(mBasicOutter_ConnectionRebuilded);
            this._outter.BeingPushedOut += new ESBasic.CbGeneric(_outter_BeingPushedOut);
            this.mBasicOutter.InvalidMessageReceived += new ESBasic.CbGeneric<IPEndPoint, MessageInvalidType>(mBasicOutter_InvalidMessageReceived);
            this._outter.BeingKickedOut += new ESBasic.CbGeneric(_outter_BeingKickedOut);
        }

        void _outter_BeingPushedOut()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(3702));

        }

        void _outter_BeingKickedOut()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(3780));
        }

        void mBasicOutter_InvalidMessageReceived(IPEndPoint arg1, MessageInvalidType arg2)
        {
            // Only the invalid-message type is formatted into the loaded text; the sender's
            // endpoint in arg1 is not written.
            this.mLogger.LogWithTime(string.Format(EmbeddedTextLoader.ReadEmbeddedString(3858), arg2));
        }

        /// <summary>
        /// The server argument is ignored; only the fixed text is logged.
        /// </summary>
        void mBasicOutter_ConnectionRebuilded(IServer server)
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(3980));
        }

        void mBasicOutter_ConnectionRebuildSucceed()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(4036));
        }

        void mBasicOutter_ConnectionRebuildStart()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(4128));
        }

        void mBasicOutter_ConnectionRebuildFailure()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(4216));
        }

        void mBasicOutter_ConnectionInterrupted()
        {
            this.mLogger.LogWithTime(EmbeddedTextLoader.ReadEmbeddedString(4308));
        }
    }
}
