/*
 * Supplies an OData entity data model through a single factory method.
 */
using Microsoft.OData.Edm;

namespace Platform.Asp

{
	public interface IEdmModelFactory
	{
		IEdmModel GetEdmModel ();
	}
}
