/*
 * Static helpers that turn reflected topic, property and method metadata into C# source text: tab
 * indentation for writers, generated interface and class names, callback parameter lists,
 * normalized type names, and call, return and parameter snippets. Generated names come from
 * MessageBusTopicInfo: data topics use DataType's name, other topics use the interface's topic
 * attribute name or its normalized type name. Parameter lists read from delegate-typed properties
 * are kept in a shared static dictionary and reused on later calls for the same property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Platform.MessageBus.Implementation;
using Platform.Extensions;

namespace Platform.MessageBus.CodeGenerator
{
    public static class MessageBusCodeGeneratorExtensions
    {
        /// <summary>
        /// One tab per level, so a count of 0 gives an empty string; a negative count makes the
        /// string constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public static string Indent(int count)
        {
            return new string('\t', count);
        }

        public static void Write(this TextWriter writer, int index, string text)
        {
            writer.Write(Indent(index));
            writer.Write(text);
        }

        public static void WriteLine(this TextWriter writer, int index, string text)
        {
            writer.Write(Indent(index));
            writer.WriteLine(text);
        }

        public static string GetServerInterfaceName(this MessageBusTopicInfo topic)
        {
            // Example: a data topic with DataType Order gives IOrderDataServer; a non-data topic
            // on interface IOrderService without a topic attribute normalizes to Order and gives
            // IOrderServer.
            return topic.IsData ? ("I" + topic.DataType.Name + "DataServer") : ("I" + topic.InterfaceType.GetTopicName() + "Server");
        }

        public static string GetClientInterfaceName(this MessageBusTopicInfo topic)
        {
            return topic.IsData ? ("I" + topic.DataType.Name + "DataClient") : ("I" + topic.InterfaceType.GetTopicName() + "Client");
        }

		public static string GetServerClassName(this MessageBusTopicInfo topic)
		{
			return topic.IsData ? (topic.DataType.Name + "DataServer") : (topic.InterfaceType.GetTopicName() + "Server");
		}

		public static string GetClientClassName(this MessageBusTopicInfo topic)
        {
			return topic.IsData ? (topic.DataType.Name + "DataClient") : (topic.InterfaceType.GetTopicName() + "Client");
        }

        /// <summary>
        /// Maps each property to its computed parameter list; GetParameters fills it and nothing
        /// removes entries.
        /// </summary>
        static Dictionary<PropertyInfo, CallbackParameterInfo[]> CallbackInfo = new Dictionary<PropertyInfo, CallbackParameterInfo[]>();

        internal class CallbackParameterInfo
        {
            public string Name { get; set; }

            public Type ParameterType { get; set; }
        }

        /// <summary>
        /// Builds the parameter list of a delegate-typed property from its generic arguments. Names
        /// come from MessageBusArgumentAttribute by zero-based Index; an unnamed CancellationToken
        /// becomes cancelToken, and other unnamed ones are numbered parameter1, parameter2 and so
        /// on, counting only themselves. Example: Func&lt;int, CancellationToken, string, Task&gt;
        /// with no attributes gives parameter1 (int), cancelToken, parameter2 (string).
        /// </summary>
        internal static CallbackParameterInfo[] GetParameters(this PropertyInfo info)
        {
            if (CallbackInfo.TryGetValue(info, out var result))
            {
                return result;
            }

            var numberOfParameters = info.PropertyType.GenericTypeArguments.Length;

            // A Func's last generic argument is its result, not a parameter; Action types and
            // non-generic types keep the full count, which is zero for the latter.
            if (info.PropertyType.Name.StartsWith("Func"))
            {
                numberOfParameters--;
            }

            // ToDictionary throws if two attributes share an Index, and an Index outside the
            // parameter range is never looked up.
            var parameters = info.GetCustomAttributes<MessageBusArgumentAttribute>().ToDictionary((t) => t.Index, (t) => t.Name);

            var infoParameters = new List<CallbackParameterInfo>();

            int parameterNumber = 1;

            for (var i = 0; i < numberOfParameters; i++)
            {
                if (!parameters.TryGetValue(i, out var parameterName))
                {
                    if (info.PropertyType.GenericTypeArguments[i] == typeof(System.Threading.CancellationToken))
                    {
                        parameterName = "cancelToken";
                    }
                    else
                    {
                        parameterName = string.Format("parameter{0}", parameterNumber++);
                    }
                }

                infoParameters.Add(new CallbackParameterInfo {Name = parameterName, ParameterType = info.PropertyType.GenericTypeArguments[i]});
            }

            return CallbackInfo[info] = infoParameters.ToArray();
        }

        internal static Type GetCallbackReturnType(this PropertyInfo info)
        {
            // Action delegates give void; any other type is taken to end with its result type, so
            // Func<int, Task<string>> gives Task<string>. A non-generic type whose name does not
            // start with Action makes Last() throw.
            return info.PropertyType.Name.StartsWith("Action") ? typeof(void) : info.PropertyType.GenericTypeArguments.Last();
        }

        internal static CallbackParameterInfo[] GetContentParameters(this PropertyInfo info, MessageBusSubjectAttribute subject)
        {
            // The subject is not consulted; ToArray hands back a new array, so callers cannot
            // change the cached one.
            return info.GetParameters().ToArray();
        }

        internal static ParameterInfo[] GetContentParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
        {
            return info.GetParameters().ToArray();
        }

        /// <summary>
        /// Generic types become base name plus underscore-joined normalized arguments, so
        /// List&lt;IOrderService&gt; gives List_Order. Interfaces lose a leading I, tested on the
        /// bare Name, and then a trailing Service is cut. Example: IRepository&lt;Order&gt; becomes
        /// IRepository_Order and then Repository_Order.
        /// </summary>
        internal static string NormalizeName(this Type type)
        {
            var name = type.Name;
            if (type.IsConstructedGenericType)
            {
                name = name.Substring(0, name.IndexOf('`')) + "_" + string.Join("_", type.GetGenericArguments().Select((a) => NormalizeName(a)));
            }
            if (type.IsInterface && type.Name.StartsWith("I"))
            {
                name = name.Substring(1);
            }

            if (name.EndsWith("Service"))
            {
                name = name.Substring(0, name.Length - "Service".Length);
            }

            return name;
        }

        internal static string NormalizeName(this MemberInfo member)
        {
            return member.Name;
        }

        internal static string GetSubjectName(this MemberInfo info)
        {
            return info.GetCustomAttribute<MessageBusSubjectAttribute>()?.Name ?? info.NormalizeName();
        }

        internal static string GetSubjectTimeout(this MemberInfo info)
        {
            // Returns the timeout wrapped in double quotes for use as a C# string literal, such as
            // "00:00:30", or the bare text null when there is no attribute or no timeout.
            return info.GetCustomAttribute<MessageBusSubjectAttribute>()?.Timeout is string timeout ? ("\"" + timeout + "\"") : "null";
        }

        internal static string GetTopicName(this Type type)
        {
            return type.GetCustomAttribute<MessageBusTopicAttribute>()?.Name ?? type.NormalizeName();
        }

        internal static string GetTopicVersion(this Type type)
        {
            // Uses the attribute's Versions text, falling back to the normalized type name when
            // there is no attribute or Versions is null.
            return type.GetCustomAttribute<MessageBusTopicAttribute>()?.Versions ?? type.NormalizeName();
        }

        /// <summary>
        /// Chooses the prefix for a generated call by type name alone: Void gives nothing, Task
        /// gives await, Task`1 (any other name starting with Task) gives var result = await, and
        /// anything else gives var result =.
        /// </summary>
        internal static string CreateMethodResultCall(this Type type)
        {
            if (type.Name == "Void")
            {
                return "";
            }

            if (type.Name == "Task")
            {
                return "await ";
            }

            if (type.Name.StartsWith("Task"))
            {
                return "var result = await ";
            }

            return "var result = ";
        }

        internal static string CreateMethodReturnDeclaration(this Type type)
        {
            // Any type whose name starts with Task is declared async; all others get only
            // GetTypeName's text.
            return type.Name.StartsWith("Task") ? ("async " + type.GetTypeName()) : type.GetTypeName();
        }

        /// <summary>
        /// The content parameters are the method's own parameters, so a single parameter yields
        /// request and two or more yield request.Name for each; a parameterless method yields
        /// nothing.
        /// </summary>
        internal static IEnumerable<string> GetCommandCallParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
        {
            var parameters = info.GetContentParameters(subject);

            foreach(var parameter in info.GetParameters())
            {
                if (parameters.Length == 1)
                {
                    yield return "request";
                }

                if (parameters.Length > 1)
                {
                    yield return $"request.{parameter.Name}";
                }
            }
        }

        /// <summary>
        /// Gives the same sequence as GetCommandCallParameters; the else only makes the two cases
        /// explicitly exclusive.
        /// </summary>
        internal static IEnumerable<string> GetRequestCallParameters(this MethodInfo info, MessageBusSubjectAttribute subject)
        {
            var parameters = info.GetContentParameters(subject);

            foreach(var parameter in info.GetParameters())
            {
                if (parameters.Length == 1)
                {
                    yield return "request";
                }
                else
                if (parameters.Length > 1)
                {
                    yield return $"request.{parameter.Name}";
                }
            }
        }

        internal static string GetParameterPrefix(this ParameterInfo parameter, MethodInfo info, MessageBusSubjectAttribute subject)
        {
            // Returns p for a parameter found in info's parameter list and an empty string
            // otherwise; subject is unused.
            return (info.GetParameters().Contains(parameter) ? "p" : "");
        }

        internal static string CreateParameterDeclaration(this MethodInfo info, MessageBusSubjectAttribute subject)
        {
            // Example: a method taking (int id, string name) gives each type through GetTypeName
            // followed by its name, joined with commas.
            return string.Join(", ", info.GetParameters().Select(p => $"{p.ParameterType.GetTypeName()} {p.Name}"));
        }

        internal static string CreateParameterAssignment(this ParameterInfo[] parameters)
        {
            // Example: parameters id and name give id = id, name = name; an empty array gives an
            // empty string.
            return string.Join(", ", parameters.Select(p => $"{p.Name} = {p.Name}"));
        }

        internal static string CreateParameterReference(this ParameterInfo[] parameters)
        {
            // Example: parameters id and name give request.id, request.name.
            return string.Join(", ", parameters.Select(p => $"request.{p.Name}"));
        }
    }
}
