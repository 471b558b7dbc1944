/*
 * Reads the Environment value under two service registry keys and prints the entries of each.
 * GetEnvironmentVariables has three outcomes: null when nothing was found, the list of entries, or
 * a one-item list holding exception text. ToString tells these apart to choose between printing
 * the entries, a trouble message, or the nothing-declared line.
 */
using NewRelic.SupportCollator.Client.Wrapper.Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;

namespace NewRelic.SupportCollator.Client
{
    public class EnvironmentVariables
    {
        private const string W3SVC_KEY = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\W3SVC";
        private const string WAS_KEY = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\WAS";			
        private const string VALUE_NAME = "Environment";
        private readonly IRegistryExtended _registryWrapExtended;

        public EnvironmentVariables(IRegistryExtended registryWrapExtended)
        {
            _registryWrapExtended = registryWrapExtended;
        }

        public List<string> GetEnvironmentVariables(string keyName)
        {
            var variables = new List<string>();
            
            try
            {
                // Null is passed as the default, and a null result is treated as the key being
                // absent.
                var values = _registryWrapExtended.GetValues(keyName, VALUE_NAME, null);
                
                //Key does not exist.
                if (values == null)
                {
                    return null;
                }

                //Go through list of all values found.
                foreach (var value in (string[]) values)
                {
                    variables.Add(value);
                }
            }
            catch (Exception ex)
            {
                //add exception to return value in event that an exception occurs.  The exception will have already been caught and handled.
                variables.Add(ex.ToString());
            }
            return variables;
        }

        public override string ToString()
        {
            var collectionOutput = new StringBuilder();
            collectionOutput.AppendLine();
            collectionOutput.AppendLine(@"--------Environmental Information----------");
            collectionOutput.AppendLine();

            var w3svcVars = GetEnvironmentVariables(W3SVC_KEY);
            var wasVars   = GetEnvironmentVariables(WAS_KEY);
            
            // When both results are null the section ends here, without the trailing blank line
            // the other paths add.
            if(w3svcVars == null && wasVars == null)
            {
                collectionOutput.AppendLine("!!! No Environment Variables declared for New Relic !!!");
                return collectionOutput.ToString();
            }
            
            if(w3svcVars != null)
            {
                // The check is by content, so any one-entry list whose text contains the word
                // Exception takes this branch.
                if (w3svcVars.Count == 1 && w3svcVars[0].Contains("Exception")) //Could not read key thus description would be in the item placed in list
                {
                    collectionOutput.AppendLine("Trouble getting WSV3C Environment Variables:");
                    collectionOutput.AppendLine(w3svcVars[0]);
                }else
                {
                    collectionOutput.AppendLine(@"---Variables for HKLM:\SYSTEM\CurrentControlSet\services\W3SVC---");
                    collectionOutput.AppendLine();

                    foreach (var value in w3svcVars)
                    {
                        collectionOutput.AppendLine(value);
                    }
                }
            }
            // This blank line is written whenever at least one key was found, so it separates the
            // two blocks even when the W3SVC result was null.
            collectionOutput.AppendLine();
            if(wasVars != null)
            {
                // Same one-item exception check as the W3SVC block uses.
                if (wasVars.Count == 1 && wasVars[0].Contains("Exception"))
                {
                    collectionOutput.AppendLine("Trouble getting WAS Environment Variables:");
                    collectionOutput.AppendLine(wasVars[0]);
                }else
                {
                    collectionOutput.AppendLine(@"---Variables for HKLM:\SYSTEM\CurrentControlSet\services\WAS---");
                    collectionOutput.AppendLine();
                    foreach (var value in wasVars)
                    {
                        collectionOutput.AppendLine(value);
                    }
                }
            }

            collectionOutput.AppendLine();

            return collectionOutput.ToString();
        }
    }
}
