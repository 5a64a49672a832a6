/*
 * Looks up values in command-line arguments of the form key=value, comparing keys
 * case-insensitively. Both lookups scan the arguments in order and return the first match. The
 * indexer falls back to an empty string and GetValue to the caller's default. paramArgs must be
 * set before any lookup.
 */
using System;

namespace BugReport
{
    public class ParamParser
    {
        public const char separator = '=';

        private bool ignoreCase;
        public string[] paramArgs;

        public ParamParser()
        {
            ignoreCase = true;
        }

        public ParamParser(string[] args)
            : this()
        {
            paramArgs = args;
        }

        public string this[string key]
        {
            get
            {
                foreach (string arg in paramArgs)
                {
                    string[] param = arg.Split(new char[] { separator });
                    // An argument with no '=' or with several, such as "a=b=c", does not split
                    // into exactly two parts and is skipped. "PID=" matches with an empty value.
                    if (param.Length == 2 && string.Compare(key, param[0], ignoreCase) == 0)
                    {
                        return param[1];
                    }
                }
                return string.Empty;
            }
        }

        public string GetValue(string key, string defValue)
        {
            foreach (string arg in paramArgs)
            {
                string[] param = arg.Split(new char[] { separator });
                if (param.Length == 2 && string.Compare(key, param[0], ignoreCase) == 0)
                {
                    return param[1];
                }
            }
            return defValue;
        }
    }
}
