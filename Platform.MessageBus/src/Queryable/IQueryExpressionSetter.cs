/*
 * Declares an internal, one-method contract for handing a LINQ expression tree to an implementing
 * object.
 */
using Platform.MessageBus.Data;
using Platform.MessageBus.Implementation;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using Platform.Logging.Abstract;
using Platform.Core.Entity;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Platform.MessageBus.Abstract;
using Platform.Core.MessageBus;

namespace Platform.MessageBus.Queryable
{
    interface IQueryExpressionSetter
    {
        /// <summary>
        /// The parameter is the untyped Expression base class, so any expression node type is
        /// accepted.
        /// </summary>
        void SetExpression(Expression expression);
    }
}
