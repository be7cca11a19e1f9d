/*
 * Holds one synchronisation history record: an id, a table name, the last sync and change origins
 * and the last change date. ToString joins the type name and these values with commas after an
 * opening brace.
 */
using Platform.DependencyInjection;
using System;
using System.Text;

namespace Platform.EntityFramework
{
    [TypeMap("SyncHistory")]
    public class SyncHistory : ISyncHistory
    {
        public Guid Id { get; set; }
        public string LastSyncOrigin { get; set; }
        public string TableName { get; set; }
        public string LastChangeOrigin { get; set; }
        public DateTimeOffset LastChangeDate { get; set; }

        public override string ToString()
        {
            var sb = new StringBuilder($"{{{GetType().Name},{Id}");
            sb.Append($",{LastSyncOrigin}");
            sb.Append($",{TableName}");
            sb.Append($",{LastChangeOrigin}");
            sb.Append($",{LastChangeDate}");

            return sb.ToString();

        }
    }
}
