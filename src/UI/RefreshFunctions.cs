/*
 * Cancellable asynchronous refresh callbacks, one form of which also receives a context value.
 */
namespace Valsadex.UI;

public delegate Task RefreshTask(CancellationToken token);
public delegate Task RefreshTask<ContextT>(ContextT context, CancellationToken token);
