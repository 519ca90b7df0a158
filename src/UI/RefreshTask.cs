/*
 * Runs each registered refresh delegate in list order, awaiting one before starting the next. Once
 * cancellation is requested, the remaining delegates are skipped without throwing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Valsadex.UI;

public class RefreshTasks<ContextT>: List<RefreshTask<ContextT>>{

   public async Task RefreshAsync(ContextT freshContext, CancellationToken token){
      foreach(var task in this) if(!token.IsCancellationRequested) await task(freshContext, token);
   }
}
