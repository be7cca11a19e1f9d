/*
 * Keeps named values in a dictionary whose keys ignore case, and returns any one of them as text
 * for the variable service, formatting it on request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Implementation
{
    public class Variables : Dictionary<string, object>, Services.IVariableService
    {
        #region ~ Constructors ~

        public Variables() : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        #endregion
        
        #region ~ Methods ~
        
        public Task<string> GetValueAsync(string name, string format, object context, System.Threading.CancellationToken cancellationToken)
        {
            // Stays null when the name is missing, so callers can tell an unknown name from a
            // stored null, which gives "".
            string text = null;

            if (TryGetValue(name, out var value))
            {
                if (value == null)
                {
                    text = "";
                }
                else if (string.IsNullOrEmpty(format))
                {
                    text = value.ToString();
                }
                else
                {
                    // The format becomes the item's format string, so "N2" turns 3.5 into "3.50"
                    // under an English current culture.
                    text = string.Format("{0:" + format + "}", value);
                }
            }

            return Task.FromResult(text);
        }
        
        #endregion
    }
}
