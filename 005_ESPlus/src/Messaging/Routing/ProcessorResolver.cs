/*
 * Maps an integer message type to the first handler whose CanProcess accepts it. Each successful
 * match is kept in a sorted cache so that later lookups skip the scan.
 */
using System.Collections.Generic;
using ESBasic.Collections;
using Sinks;

namespace Messaging.Routing
{
    internal sealed class ProcessorResolver : ProgressSourceFactory
    {
        /// <summary>
        /// Holds only resolved types; a type that no handler accepts is never stored and is scanned
        /// again on every call.
        /// </summary>
        private SortedArray<int, ControllerBase> cache;
        private object cacheLock;
        private IList<ControllerBase> processors;

        public ProcessorResolver(IEnumerable<ControllerBase> handlers)
        {
            cache = new SortedArray<int, ControllerBase>();
            cacheLock = new object();
            processors = new List<ControllerBase>();
            processors = new List<ControllerBase>(handlers);
        }

        public void SetProcessors(IList<ControllerBase> value)
        {
            // Replacing the list leaves the cache as it is, so types already resolved keep
            // returning their earlier handler.
            processors = value;
        }

        /// <summary>
        /// Returns null when no handler in the list accepts the type.
        /// </summary>
        public ControllerBase GetProcessor(int messageType)
        {
            if (cache.ContainsKey(messageType))
            {
                return cache[messageType];
            }

            ControllerBase found = null;
            // List order decides ties: the earliest handler that accepts the type wins.
            foreach (ControllerBase handler in processors)
            {
                if (handler.CanProcess(messageType))
                {
                    found = handler;
                    break;
                }
            }

            if (found != null)
            {
                lock (cacheLock)
                {
                    // Checked again under the lock so that two callers resolving the same type at
                    // once add only one entry.
                    if (!cache.ContainsKey(messageType))
                    {
                        cache.Add(messageType, found);
                    }
                }
            }

            return found;
        }
    }
}
