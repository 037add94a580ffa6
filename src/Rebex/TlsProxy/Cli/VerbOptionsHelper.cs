/*
 * Turns command-line arguments into a validated verb options object, or logs why it cannot and
 * returns null. ArgumentParser.Parse produces a result whose value is the verb. A missing value
 * leads to a guessed unknown-command or unknown-option message, and a help request shows that
 * verb's help. Otherwise parse failures or the verb's own Validate errors are logged together with
 * a usage line. Only a fully valid verb reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.TlsProxy.Config;
using Serilog;

namespace Rebex.TlsProxy.Cli
{
    public static class VerbOptionsHelper
    {
        private const string runAsServiceToken = @"--run-as-service";

        public static bool ContainsServiceSwitch(string[] args)
        {
            // Matches whole elements exactly and case-sensitively, so a variant such as
            // '--run-as-service=1' is not detected.
            return args.Contains(runAsServiceToken);
        }

        public static TVerb ParseAndValidateArguments<TVerb>(Type[] verbs, string[] args)
            where TVerb : VerbOptionsBase {
            // Parse input parameters
            var argsToParse = ArgumentParser.Parse(verbs, args);

            var verb = (VerbOptionsBase)argsToParse.Value;
            if (verb == null) {
                VerbOptionsBase.DisplayDefaultHelp();

                var (errorString, errorArgument) = GetBadArgumentsMessage(args);
                Log.Error(errorString, errorArgument);

                // TVerb is constrained to a VerbOptionsBase class, so this is null, the same
                // result every non-success path below returns.
                return default(TVerb);
            }

            // --help, when specified, override whatever else was specified
            if (verb.Help) {
                verb.DisplayHelp();
                return default(TVerb);
            }

            IEnumerable<object> validationErrors;
            switch (argsToParse)
            {
                case ParsedResult _:
                    validationErrors = verb.Validate();
                    if (!validationErrors.Any()) return (TVerb)verb;
                    break;
                case NotParsedResult notParsed:
                    validationErrors = notParsed.Failure.Errors;
                    break;
                default:
                    throw new NotSupportedException();
            }

            foreach (var validationError in validationErrors)
            {
                Log.Error(validationError.ToString());
            }
            Log.Information("Usage: {message:l}", ParserResultExtensions.DescribeVerbOptionsBase(verb.GetType(), "tlsproxy"));
            Log.Information("Execute '{message:l}' or '{msg:l}' for help.", GetCommandName(verb.GetType()) + " --help", GetCommandName(verb.GetType()) + " -?");

            return default(TVerb);
        }

        /// <summary>
        /// Processes args, so that we can put out more useful error message
        /// </summary>
        private static (string errorMessage, string extraInformation) GetBadArgumentsMessage(string[] args)
        {
            const string verbError = @"Unknown command '{command:l}'.";
            const string optionError = @"Unknown option '{option:l}'.";

            // Verb is first -> is separated from everything
            var possibleVerb = String.Join(" ", args.TakeWhile(arg => !arg.StartsWith(@"-")));
            if (possibleVerb.Length > 0) {
                return (verbError, possibleVerb);
            }

            // If its not verb than check if previous argument is option
            var possibleOption = args.FirstOrDefault(arg => arg.StartsWith(@"-"));
            return (optionError, possibleOption);
        }

        public static string GetCommandName(Type verbOptionsBase)
        {
            return ParserResultExtensions.DescribeVerbCommand(verbOptionsBase, "tlsproxy").Trim();
        }
    }
}
