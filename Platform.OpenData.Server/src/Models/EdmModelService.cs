/*
 * Parses a CSDL XML string into an OData EDM model, throwing an exception that lists the parser's
 * errors when parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Validation;

namespace Platform.OpenData.Server.Models {
  public class EdmModelService {
        public static IEdmModel FromCSDL(string csdl) {
        using XmlReader reader = XmlReader.Create(new StringReader(csdl));
        var parsed = CsdlReader.TryParse(reader, true, out IEdmModel model, out IEnumerable<EdmError> errors);
        if (!parsed) {
            // A null error list leaves only the fixed message; otherwise each error is joined with
            // commas.
            throw new Exception($"Invalid Edm Model {(errors == null ? string.Empty : string.Join(", ", errors))}");
        }
        return model;
      }
  }
}
