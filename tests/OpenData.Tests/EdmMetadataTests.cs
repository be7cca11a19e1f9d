/*
 * Checks that EdmMetadataService, given a model parsed from the running back end's $metadata,
 * describes Note correctly: its set name, its properties in order and its single key. A small
 * IEdmClientModelService maps EDM entity types and CLR types to each other by name.
 */
using BackEnd.Data;
using Microsoft.OData.Edm;
using Platform.Edm;
using Platform.Metadata.Edm;
using Platform.OpenData;

namespace OpenData.Tests;

/// <summary>
/// 012: metadata built from the program's EDM model as a client reads it from $metadata.
/// </summary>
[Collection(nameof(BackEndCollection))]
public class EdmMetadataTests(BackEndFixture backEnd)
{
    private class ClientModel(IEdmModel model) : IEdmClientModelService
    {
        public string Name => "BackEnd";
        public string Route => "v1";
        public Version Version => new(1, 0);
        public IEdmModel Model => model;
        /// <summary>
        /// Only an EDM type named Note resolves; any other type gets null.
        /// </summary>
        public Func<IEdmEntityType, Type> ResolveEntityType => type => type.Name == nameof(Note) ? typeof(Note) : null!;
        /// <summary>
        /// First throws if the model has no entity type with the CLR type's name.
        /// </summary>
        public Func<Type, IEdmEntityType> ResolveClrType => type => model.SchemaElements.OfType<IEdmEntityType>().First(t => t.Name == type.Name);
    }

    [Fact]
    public async Task EdmMetadataService_DescribesTheEntitySetsOfTheProgramsModel()
    {
        var model = EdmModelService.FromCSDL(await backEnd.Client.GetStringAsync($"{backEnd.ODataUrl}/$metadata"));
        var service = new EdmMetadataService(new ClientModel(model));

        service.RunFactories();
        var note = service.Build().GetMetadata<Note>();

        Assert.Equal("Notes", note.TableName);
        // Property order must follow the order in the model: Id, DateCreated, then Text.
        Assert.Equal(["Id", "DateCreated", "Text"], note.Properties.Keys);
        Assert.Equal("Id", Assert.Single(note.KeyProperties).PropertyName);
    }
}
