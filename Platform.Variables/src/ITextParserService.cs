/*
 * Contract for turning the whole text held in a TextParserContext into its parsed string.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Variables.Models;

namespace Platform.Variables
{
    /// <summary>
    /// 文本解析服务
    /// </summary>
    internal interface ITextParserService
    {
        Task<string> ParseTextAsync(TextParserContext context, CancellationToken cancellationToken);
    }
}
