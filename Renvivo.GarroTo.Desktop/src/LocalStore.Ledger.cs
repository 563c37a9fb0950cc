/*
 * The ledger engine: a PLAIN STAND-IN. The real engine (ledger figures derived from the books and kept
 * beside them) is not part of this source, and no served package does its work. This one never builds,
 * so it answers as HostBridge does when there is no engine: a rebuild is refused, the stamp is "" (which
 * sends the page to the server's figures), a query gives an empty list, and a drop has nothing to clear.
 */
namespace Renvivo.GarroTo.Desktop;

public sealed partial class LocalStore
{
    public string AccRebuild(string companyId, string year, string payloadJson) => "{\"ok\":false,\"error\":\"no ledger engine\"}";
    public string AccStamp(string companyId, string year) => "";
    public string AccQuery(string companyId, string year, string queryName, string asAt, string ledgerId) => "[]";
    public string AccDrop(string companyId, string year) => "{\"ok\":true}";
}
