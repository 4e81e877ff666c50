/*
 * Combines a list of rules with logical AND, but only while the invert flag is set. With the flag
 * clear, every message matches and the rules are never consulted. Matches and MatchesAll follow
 * the same scheme, and each calls the method of the same name on the inner rules.
 */
using System.Collections.Generic;
using d6T4PBu6pI8IhHB7emu;
using MessageModels;

namespace Messaging.Rules.Composite
{
    internal sealed class CompositeRule : IRule
    {
        private IList<IRule> rules;
        private bool invert;

        public void SetRules(IList<IRule> value)
        {
            // A null list becomes empty, so with the flag set every message then matches.
            rules = value ?? new List<IRule>();
        }

        public void SetInvert(bool value)
        {
            invert = value;
        }

        public bool GetInvert()
        {
            return invert;
        }

        public bool Matches(Message message)
        {
            if (!invert)
            {
                return true;
            }

            // Stops at the first inner rule that fails, and later rules are not evaluated.
            foreach (IRule rule in rules)
            {
                if (!rule.Matches(message))
                {
                    return false;
                }
            }

            return true;
        }

        public bool MatchesAll(Message message)
        {
            if (!invert)
            {
                return true;
            }

            foreach (IRule rule in rules)
            {
                if (!rule.MatchesAll(message))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
