/*
 * Holds the entity Type that a per-entity code generator works on and has no behaviour of its own.
 */
using System;
using System.Runtime.CompilerServices;
using Platform.MessageBus.Data;
using Platform.Abstract;
using Platform.MessageBus;
using Microsoft.OData.ModelBuilder;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace Platform.OpenData.CodeGeneration
{
    public class OpenDataCodeGeneratorForEntityType
    {
        public Type EntityType { get; set; }
    }
}
