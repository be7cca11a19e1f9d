/*
 * Declares an empty public Module class that has no state or behavior.
 */
using Microsoft.OData.Edm;
using Platform.Metadata.Edm.Models;

namespace Platform.Metadata.Edm;

public class Module
{
}
