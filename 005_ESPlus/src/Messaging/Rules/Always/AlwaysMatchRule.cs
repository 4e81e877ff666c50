/*
 * Rule that accepts every message: both Matches and MatchesAll return true whatever they are
 * given.
 */
using d6T4PBu6pI8IhHB7emu;
using MessageModels;

namespace Messaging.Rules.Always
{
    internal sealed class AlwaysMatchRule : IRule
    {
        public bool Matches(Message message)
        {
            return true;
        }

        public bool MatchesAll(Message message)
        {
            return true;
        }
    }
}
