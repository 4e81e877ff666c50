using System.Collections.Generic;
using ESBasic.Collections;
using madMg1uyfVqFc57lP2A;
using tXNnwZuWn82LGSBgBHW;

namespace Messaging.Routing
{
    /// <summary>
    /// Resolves the first handler in list order whose CanProcess accepts a message type, and
    /// remembers the answer per type.
    /// </summary>
    internal sealed class ProcessorResolver : ProgressSourceFactory
    {
        private SortedArray<int, HandlerBase> cache;
        private object cacheLock;
        private IList<HandlerBase> processors;

        public ProcessorResolver(IEnumerable<HandlerBase> handlers)
        {
            cache = new SortedArray<int, HandlerBase>();
            cacheLock = new object();
            processors = new List<HandlerBase>();
            processors = new List<HandlerBase>(handlers);
        }

        /// <summary>
        /// Cached entries are kept, so types resolved earlier still map to handlers from the
        /// previous list.
        /// </summary>
        public void SetProcessors(IList<HandlerBase> value)
        {
            processors = value;
        }

        /// <summary>
        /// Returns null when no handler accepts the type; null results are not cached, so the list
        /// is scanned again next time.
        /// </summary>
        public HandlerBase GetProcessor(int messageType)
        {
            if (cache.ContainsKey(messageType))
            {
                return cache[messageType];
            }

            HandlerBase found = null;
            foreach (HandlerBase handler in processors)
            {
                if (handler.CanProcess(messageType))
                {
                    found = handler;
                    break;
                }
            }

            if (found != null)
            {
                // Only additions are locked; the lookup above reads the cache without the lock,
                // and the recheck keeps a racing caller from adding a duplicate key.
                lock (cacheLock)
                {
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
