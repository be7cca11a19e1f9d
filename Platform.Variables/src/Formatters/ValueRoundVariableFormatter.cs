/*
 * Rounds decimal values in GetValueAsync according to the "round" option. An optional leading sign
 * in the option picks the rounding rule, and the rest gives the number of decimal places. Other
 * value types, a missing or empty option, or an unparsable place count leave the value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables.Formatters
{
    internal class ValueRoundVariableFormatter : VariableFormattingBase
    {
        /// <summary>
        /// The position of the prefix in this string selects the switch case: '+' is 0 (midpoint
        /// away from zero), '-' is 1 (toward zero, truncating), while '*' and no prefix both reach
        /// the default ToEven rule.
        /// </summary>
        private const string Methods = "+-*";
        public override Task<object> GetValueAsync (string name, object value, Dictionary<string, string> options, VariablesContext context, CancellationToken cancellationToken)
        {
            // 检查值类型
            if (value is not decimal sv)
            {
                return Task.FromResult<object>(value);
            }

            if (!options.TryGetValue("round", out var roundtext) || roundtext is null || roundtext.Length == 0)
            {
                return Task.FromResult<object>(value);
            }
            var methodIndex = Methods.IndexOf(roundtext[0]);
            if(methodIndex != -1)
            {
                roundtext = roundtext[1..];
            }
            if (!int.TryParse(roundtext, out var roundvalue))
            {
                return Task.FromResult<object>(value);
            }
            var r = sv;
            // For 2.25m: "+1" gives 2.3, "-1" gives 2.2, and "1" gives 2.2 because the midpoint
            // goes to the even digit.
            switch (methodIndex)
            {
                case 0:
                    r = Math.Round(sv, roundvalue, MidpointRounding.AwayFromZero);
                    break;
                case 1:
                    r = Math.Round(r, roundvalue, MidpointRounding.ToZero);
                    break;
                default:
                    r = Math.Round(r, roundvalue);
                    break;
            }
            // The converted flag is set only when rounding actually changed the value.
            if(sv != r)
            {
                context.SetEntry(VariableFormattingBase.ValueConverted, true);
            }
            return Task.FromResult<object>(r);
        }
    }
}
