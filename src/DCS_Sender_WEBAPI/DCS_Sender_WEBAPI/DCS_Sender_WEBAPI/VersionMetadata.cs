/*
 * Bundles two DataTables into one object, each exposed as a settable property.
 */
using System.Data;

namespace DCS_Sender_WEBAPI
{
    public class VersionMetadata
    {
        public DataTable DCSMetaDaraTable { get; set; }
        public DataTable DCSVersionTable { get; set; }
    }
}
