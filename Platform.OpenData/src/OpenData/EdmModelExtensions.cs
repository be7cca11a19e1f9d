/*
 * Converts between CSDL XML text and an EDM model. FromCSDL parses a string into an IEdmModel, and
 * ToCSDL writes a model back out as indented XML without a declaration. Either method throws a
 * plain Exception when its step reports errors.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Platform.OpenData
{
    public class EdmModelService
    {
        public static Microsoft.OData.Edm.IEdmModel FromCSDL(string csdl)
        {
            using (XmlReader reader = XmlReader.Create(new StringReader(csdl)))
            {
                // Passing true ignores unexpected attributes and elements, so this parse is more
                // lenient than LoadEdmFromStream in HttpDataServiceContext, which passes false.
                if (!Microsoft.OData.Edm.Csdl.CsdlReader.TryParse(reader, true, out Microsoft.OData.Edm.IEdmModel model, out var errors))
                {
                    throw new Exception($"Invalid Edm Model {errors}");
                }

                return model;
            }
        }
    }

    public static class IEdmModelExtensions
    {
        public static string ToCSDL(this Microsoft.OData.Edm.IEdmModel model)
        {
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;
            settings.ConformanceLevel = ConformanceLevel.Fragment;

            using (var writer = XmlWriter.Create(sb, settings))
            {
                // CsdlTarget.OData writes the model wrapped in an edmx envelope, the form used for
                // OData metadata documents.
                if (!Microsoft.OData.Edm.Csdl.CsdlWriter.TryWriteCsdl(model, writer, Microsoft.OData.Edm.Csdl.CsdlTarget.OData, out var errors))
                {
                    throw new Exception($"Invalid Edm Model {errors}");
                }

                // Read inside the using block, before the writer is disposed, so the writer is
                // flushed first to move any buffered content into the builder.
                writer.Flush();
                return sb.ToString();
            }
        }
    }
}
