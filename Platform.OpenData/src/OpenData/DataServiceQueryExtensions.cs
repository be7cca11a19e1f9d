/*
 * Wraps OData client queries for async execution and builds nested expand options from typed
 * lambdas. The Execute methods require the IQueryable to be a DataServiceQuery, as produced by the
 * client's LINQ provider. The First variants add an optional Where filter and then Take(1) before
 * delegating to ExecuteQueryAsync, so the service returns at most one entity. The Expand overloads
 * read one property name per lambda and join them into a single nested expand string, so a chain
 * of two or three navigation steps can be written without text.
 */
using Microsoft.OData.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.OpenData
{
    public static class DataServiceQueryExtensions
    {
        /// <summary>
        /// Executes the query and exposes the full response. ExecuteAsync is declared to return an
        /// enumerable, and the cast relies on the client returning a QueryOperationResponse for a
        /// query. Any other IQueryable, such as a LINQ to Objects sequence, is rejected with
        /// ArgumentException before any request is made.
        /// </summary>
        public static async Task<QueryOperationResponse<TElement>> ExecuteQueryAsync<TElement>(this IQueryable<TElement> query, CancellationToken cancellationToken)
        {
            var dsQuery = query as DataServiceQuery<TElement>;
            if (dsQuery == null)
            {
                throw new ArgumentException("query must be of type DataServiceQuery<T>", nameof(query));
            }

            return (QueryOperationResponse<TElement>)await dsQuery.ExecuteAsync(cancellationToken);
        }

        public static async Task<IList<TElement>> ExecuteToListAsync<TElement>(this IQueryable<TElement> query, CancellationToken cancellationToken)
        {
            var dsQuery = query as DataServiceQuery<TElement>;
            if (dsQuery == null)
            {
                throw new ArgumentException("query must be of type DataServiceQuery<T>", nameof(query));
            }

            // ToList reads every entity in the response into a list, so an empty result gives an
            // empty list rather than null.
            return (await dsQuery.ExecuteAsync(cancellationToken)).ToList();
        }

        /// <summary>
        /// Take(1) on a DataServiceQuery yields another DataServiceQuery, so the type check in
        /// ExecuteQueryAsync passes and the request asks for a single entity. First then throws
        /// InvalidOperationException if the service returned nothing.
        /// </summary>
        public static async Task<TElement> ExecuteFirstAsync<TElement>(this IQueryable<TElement> query, CancellationToken cancellationToken)
        {
            return (await ExecuteQueryAsync(query.Take(1), cancellationToken)).First();
        }

        /// <summary>
        /// The filter is applied before Take(1) so the service picks the first matching entity; in
        /// the reverse order only the first entity overall would be tested. An empty result throws,
        /// as in the overload above.
        /// </summary>
        public static async Task<TElement> ExecuteFirstAsync<TElement>(this IQueryable<TElement> query, Expression<Func<TElement, bool>> where, 
            CancellationToken cancellationToken)
        {
            return (await ExecuteQueryAsync(query.Where(where).Take(1), cancellationToken)).First();
        }

        /// <summary>
        /// Sends the same request as ExecuteFirstAsync, but an empty response gives
        /// default(TElement), which is null for entity classes, instead of an exception.
        /// </summary>
        public static async Task<TElement> ExecuteFirstOrDefaultAsync<TElement>(this IQueryable<TElement> query, CancellationToken cancellationToken)
        {
            return (await ExecuteQueryAsync(query.Take(1), cancellationToken)).FirstOrDefault();
        }

        /// <summary>
        /// Filters, then applies Take(1), as in the matching ExecuteFirstAsync overload, and
        /// returns default(TElement) when no entity matches.
        /// </summary>
        public static async Task<TElement> ExecuteFirstOrDefaultAsync<TElement>(this IQueryable<TElement> query, Expression<Func<TElement, bool>> where, 
            CancellationToken cancellationToken)
        {
            return (await ExecuteQueryAsync(query.Where(where).Take(1), cancellationToken)).FirstOrDefault();
        }

        /// <summary>
        /// Casts back to DataServiceQuery so that its own members, such as the string Expand, can
        /// be reached after LINQ operators have typed the query as IQueryable. Any other query
        /// throws ArgumentException.
        /// </summary>
        public static DataServiceQuery<TElement> AsDataServiceQuery<TElement>(this IQueryable<TElement> query)
        {
            var dsQuery = query as DataServiceQuery<TElement>;
            if (!(query is DataServiceQuery<TElement>))
            {
                throw new ArgumentException("query must be of type DataServiceQuery<T>", nameof(query));
            }

            return dsQuery;
        }

        /// <summary>
        /// Each lambda must be a single property access such as o =&gt; o.Customer, because only
        /// the member name of its body is read. A body that is not a MemberExpression, for example
        /// one wrapped in a conversion, throws InvalidCastException. With Customer and Address the
        /// option becomes Customer($expand=Address).
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2>(this DataServiceQuery<TElement> dataServiceQuery,
            Expression<Func<TElement, TExpand1>> expand1,
            Expression<Func<TExpand1, TExpand2>> expand2)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            // The returned query carries the expand option, so callers must chain on the result
            // rather than on the original query.
            return dataServiceQuery.Expand($"{m1}($expand={m2})");
        }

        /// <summary>
        /// This overload differs from the first only in its types. When the first step is a
        /// DataServiceCollection, the second lambda starts from its element type, so o =&gt;
        /// o.Lines then l =&gt; l.Product gives Lines($expand=Product).
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2>(this DataServiceQuery<TElement> dataServiceQuery,
            Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1,
            Expression<Func<TExpand1, TExpand2>> expand2
            )
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2})");
        }

        /// <summary>
        /// Here the second step is the collection; Customer then Orders gives
        /// Customer($expand=Orders).
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2>(this DataServiceQuery<TElement> dataServiceQuery,
            Expression<Func<TElement, TExpand1>> expand1,
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2
            )
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2})");
        }

        /// <summary>
        /// Both steps are collections, and the string is built exactly as in the other two-level
        /// overloads.
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2>(this DataServiceQuery<TElement> dataServiceQuery,
            Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1,
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2})");
        }

        /// <summary>
        /// Three property lambdas give a doubly nested option: Customer, Address and Country
        /// produce Customer($expand=Address($expand=Country)). The member-expression rule and
        /// InvalidCastException apply to each lambda.
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery,
            Expression<Func<TElement, TExpand1>> expand1,
            Expression<Func<TExpand1, TExpand2>> expand2,
            Expression<Func<TExpand2, TExpand3>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        /// <summary>
        /// The remaining three-level overloads differ only in which steps are
        /// DataServiceCollection, letting the next lambda start from the element type. All of them
        /// produce the same nested string.
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1, 
            Expression<Func<TExpand1, TExpand2>> expand2, 
            Expression<Func<TExpand2, TExpand3>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, TExpand1>> expand1, 
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2, 
            Expression<Func<TExpand2, TExpand3>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, TExpand1>> expand1, 
            Expression<Func<TExpand1, TExpand2>> expand2, 
            Expression<Func<TExpand2, DataServiceCollection<TExpand3>>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, TExpand1>> expand1, 
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2, 
            Expression<Func<TExpand2, DataServiceCollection<TExpand3>>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1, 
            Expression<Func<TExpand1, TExpand2>> expand2, 
            Expression<Func<TExpand2, DataServiceCollection<TExpand3>>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1, 
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2, 
            Expression<Func<TExpand2, TExpand3>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }

        /// <summary>
        /// All three steps are collections; Orders, Lines and Taxes give
        /// Orders($expand=Lines($expand=Taxes)).
        /// </summary>
        public static DataServiceQuery<TElement> Expand<TElement, TExpand1, TExpand2, TExpand3>(this DataServiceQuery<TElement> dataServiceQuery, Expression<Func<TElement, DataServiceCollection<TExpand1>>> expand1, 
            Expression<Func<TExpand1, DataServiceCollection<TExpand2>>> expand2, 
            Expression<Func<TExpand2, DataServiceCollection<TExpand3>>> expand3)
        {
            var m1 = ((MemberExpression)expand1.Body).Member.Name;
            var m2 = ((MemberExpression)expand2.Body).Member.Name;
            var m3 = ((MemberExpression)expand3.Body).Member.Name;
            return dataServiceQuery.Expand($"{m1}($expand={m2}($expand={m3}))");
        }
    }
}
