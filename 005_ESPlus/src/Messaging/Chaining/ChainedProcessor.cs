/*
 * Runs a message through an ordered list of processors, feeding each stage's output into the next.
 * Forward passes go first to last and backward passes go last to first, so the backward pass
 * unwinds the stages in reverse order. SetProcessors must be called before either pass.
 */
using System.Collections.Generic;
using AEntqiudPIfPRFVFidS;
using MessageModels;

namespace Messaging.Chaining
{
    internal sealed class ChainedProcessor : IProcessor
    {
        private IList<IProcessor> processors;

        public void SetProcessors(IList<IProcessor> value)
        {
            // A null list becomes an empty one, so both passes then return the message unchanged.
            processors = value ?? new List<IProcessor>();
        }

        public Message ProcessForward(Message message)
        {
            // A null message returns at once and no processor sees it.
            if (message == null)
            {
                return null;
            }

            Message result = message;
            for (int i = 0; i < processors.Count; i++)
            {
                result = processors[i].ProcessForward(result);
            }

            return result;
        }

        public Message ProcessBackward(Message message)
        {
            if (message == null)
            {
                return null;
            }

            Message result = message;
            for (int i = processors.Count - 1; i >= 0; i--)
            {
                result = processors[i].ProcessBackward(result);
            }

            return result;
        }
    }
}
