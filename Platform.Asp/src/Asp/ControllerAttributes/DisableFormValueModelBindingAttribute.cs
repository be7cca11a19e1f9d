/*
 * A resource filter for controllers or actions that removes the form and jQuery form value
 * provider factories before model binding, so no bound values come from form fields.
 */
using System;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Platform.Asp.ControllerAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            var factories = context.ValueProviderFactories;
            factories.RemoveType<FormValueProviderFactory>();
            factories.RemoveType<JQueryFormValueProviderFactory>();
        }

        /// <summary>
        /// Nothing needs undoing once the resource has run.
        /// </summary>
        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
