/*
 * Wraps the name-to-value dictionary that CommandLine.Parse fills; names are case-sensitive, and a
 * repeated name overwrites the earlier value.
 */
using System.Collections.Generic;

namespace FeedBack
{
    public class CommandArgs
    {
            private Dictionary<string, string> mArgPairs = new Dictionary<string, string>();

            public Dictionary<string, string> ArgPairs
            {
                get { return mArgPairs; }
            }
    }
}
