/*
 * Contract for obtaining token parser services by their concrete types.
 */
using System;
using System.Collections.Generic;

namespace Platform.Variables
{
    internal interface ITokenParserFactory
    {
        IEnumerable<ITokenParserService> Create (params Type[] types);
    }
}
