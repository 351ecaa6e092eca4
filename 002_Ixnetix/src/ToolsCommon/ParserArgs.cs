/*
 * Parses the process command line into a dictionary that maps each "--" option to the token after
 * it, or to null when no value follows.
 */
using System;
using System.Collections.Generic;

namespace ToolsCommon
{
    public class ParserArgs
    {
        public static Dictionary<string, string> getArgsDictionaryOld()
        {
            string[] args = Environment.GetCommandLineArgs();

            // Convert into dictionary
            Dictionary<string, string> parsedArgs = new Dictionary<string, string>();
            // Element 0 is the program path. It and any token not preceded by an option are
            // skipped, because only tokens starting with "--" become keys.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    string key = args[i];
                    string value = null;

                    // Check if next arg is a value (doesn't look like an option)
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--"))
                    {
                        value = args[++i];
                    }

                    parsedArgs[key] = value;
                }
            }

            return parsedArgs;
        }
    }
}
