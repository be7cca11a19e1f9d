/*
 * Subclass of QueryTranslatorBase adding no members; QueryTranslator renders Where bodies with it.
 */
namespace Platform.MessageBus.Rest.Queryable
{
	public class QueryTranslatorWhere : QueryTranslatorBase
	{
	}
}
