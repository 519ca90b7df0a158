/*
 * Declares an asynchronous heartbeat trigger that receives a collection of beaten items.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valsadex;

public interface IHeartbeat
{
    Task<bool> TriggerHeartbeatAsync(ICollection<Item> beatenItems);
}
