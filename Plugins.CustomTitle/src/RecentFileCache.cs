using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Keeps the document found for one window (process and title) while that window stays in
	/// front, and counts how often the jump lists were asked for it without result.
	/// </summary>
	public class RecentFileCache
	{
		public const int MaxJumpListFileRetries = 3;

		private (int? ProcessId, string WindowTitle) window;
		private DocumentInfo document;
		private int jumpListFileRetries;

		/// <summary>
		/// The cached document when the window is the one it was found for; another window clears
		/// the cache and its retry count.
		/// </summary>
		public DocumentInfo GetOrClearFromCache( ApplicationInfo application )
		{
			var current = ( application.ProcessId, application.WindowTitle );
			if( current != window )
			{
				window = current;
				document = null;
				jumpListFileRetries = 0;
			}

			return document;
		}

		public void Cache( ApplicationInfo application, DocumentInfo documentInfo )
		{
			window = ( application.ProcessId, application.WindowTitle );
			document = documentInfo;
		}

		/// <summary>
		/// Counts one more retry when asked to, and tells whether the retries are past the limit.
		/// </summary>
		public bool CheckJumpListFileRetryExceeded( bool countRetry )
		{
			if( countRetry )
				jumpListFileRetries++;

			return jumpListFileRetries > MaxJumpListFileRetries;
		}
	}
}
