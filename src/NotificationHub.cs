/*
 * Raises OnNotify with a level, a message and an optional detail object for debug, progress,
 * informational, warning and failure notices. Tuple overloads format a pattern with its arguments
 * first, while the string overloads pass the message unchanged.
 */
using System;

namespace Valsadex;

public static partial class NotificationHub
{
	public static event Action<NotificationLevels, string, object> OnNotify;

	public static void Debug((string, object[]) pf, object detail = null) => Notify(NotificationLevels.Debug, pf, detail);

	public static void Progress((string, object[]) pf, object detail = null) => Notify(NotificationLevels.Progress, pf, detail);

	public static void Debug(string message, object detail = null) => OnNotify?.Invoke(NotificationLevels.Debug, message, detail);

	public static void Progress(string message, object detail = null) => OnNotify?.Invoke(NotificationLevels.Progress, message, detail);

	public static void Inform((string, object[]) pf, object detail = null) => Notify(NotificationLevels.Informational, pf, detail);

	public static void Warn((string, object[]) pf, object detail = null) => Notify(NotificationLevels.Warning, pf, detail);

	public static void Fail((string, object[]) pf, object detail = null) => Notify(NotificationLevels.Failure, pf, detail);

	private static void Notify(NotificationLevels level, (string, object[]) pf, object detail)
	{
		// With ?. the arguments are not evaluated when there are no subscribers, so string.Format
		// runs only if someone listens. It throws FormatException when the pattern refers to
		// missing arguments.
		OnNotify?.Invoke(level, string.Format(pf.Item1, pf.Item2), detail);
	}
}
