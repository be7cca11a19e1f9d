/*
 * Supplies an OData entity data model through one parameterless factory method.
 */
using Microsoft.OData.Edm;

namespace Platform.Asp.Abstract
{
    public interface IEdmModelFactory
    {
        IEdmModel GetEdmModel();
    }
}
