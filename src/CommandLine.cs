/*
 * Turns an argument array into name/value pairs. Each token that starts with a dash names an
 * argument, and the non-dash token after it is its value. Every token is trimmed, and blank tokens
 * are skipped.
 */
#region Using Directives

using System;

#endregion

namespace FeedBack
{
    public class CommandLine
    {
        #region Static Methods

        // Get command arg pairs
        public static CommandArgs Parse(String[] args)
        {
            CommandArgs cmd = new CommandArgs();
            // Starts at -1 because NextToken increments before reading, so the first call looks at
            // index 0.
            int i = -1;
            String argToken = NextToken(args, ref i);
            while (argToken != null)
            {
                if (IsArg(argToken))
                {
                    // All leading dashes are removed, so --E and -E both name E.
                    String argName = argToken.TrimStart('-');
                    String argValue = null;
                    String next = NextToken(args, ref i);
                    if (next != null)
                    {
                        if (IsArg(next))
                        {
                            // Steps back so the dash token just peeked is read again as the next
                            // name. For example, -v -P 5 gives v=true and P=5, while -P -5 gives
                            // P=true and an argument named 5.
                            i--;
                            argValue = "true";
                        }
                        else
                        {
                            argValue = next.Trim();
                        }
                    }
                    // A dash token with nothing after it, or a lone dash, stores nothing; a lone
                    // dash still consumes the token that follows it.
                    if (!String.IsNullOrEmpty(argName) && !String.IsNullOrEmpty(argValue))
                    {
                        cmd.ArgPairs[argName] = argValue;
                    }
                }
                argToken = NextToken(args, ref i);
            }
            return cmd;
        }

        #endregion
        #region Private Methods

        private static bool IsArg(String arg)
        {
            return !String.IsNullOrEmpty(arg) && arg.StartsWith("-");
        }

        /// <summary>
        /// Leaves ii on the index of the token it returns, which the step-back in Parse relies on;
        /// returns null once the array is used up.
        /// </summary>
        private static String NextToken(String[] args, ref int ii)
        {
            ii++;
            while (ii < args.Length)
            {
                String tok = args[ii].Trim();
                if (tok != String.Empty)
                {
                    return tok;
                }
                ii++;
            }
            return null;
        }

        #endregion
    }
}
