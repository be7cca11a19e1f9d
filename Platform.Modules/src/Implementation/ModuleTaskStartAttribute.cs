/*
 * Attribute carrying a single NoStart flag, which defaults to false and can be given in the
 * constructor or set afterwards.
 */
using System;

namespace Platform.Modules.Implementation
{

    // ---------------------------------------------------------------------

    public class ModuleTaskStartAttribute : Attribute
    {

        // *** Construction ***

        public ModuleTaskStartAttribute(bool noStart = false)
        {
            NoStart         = noStart;
        }

        // *** Properties ***

        public bool NoStart { get; set; }

    }

}
