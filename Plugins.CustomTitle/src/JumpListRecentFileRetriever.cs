using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Finds the full path of a recently opened file by its name in the user's jump lists.
	/// </summary>
	public class JumpListRecentFileRetriever
	{
		private const string JumpListFilePattern = "*.automaticDestinations-ms";

		private readonly string jumpListDir;
		private readonly Dictionary<string, AutomaticDestinationWithTimestamp> loadedLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();

		public JumpListRecentFileRetriever( string jumpListDir )
		{
			this.jumpListDir = jumpListDir;
		}

		public bool IsEnabled => Directory.Exists( jumpListDir );

		/// <summary>
		/// The newest recent file whose name is documentName, or null. The second value tells
		/// whether the lists cover the process from its start: a list written since the process
		/// started holds what it opened, so a missing file is then worth counting as a retry.
		/// </summary>
		public (string, bool) GetRecentFilePathDocument( string documentName, int processId )
		{
			var lists = LoadLists();
			var path = lists
				.OrderByDescending( l => l.Timestamp )
				.SelectMany( l => l.AutomaticDestination.DestListEntries )
				.Select( e => e.Path )
				.FirstOrDefault( p => string.Equals( Path.GetFileName( p ), documentName, StringComparison.OrdinalIgnoreCase ) );

			if( path != null )
				return ( path, true );

			var processStart = GetProcessStartUtc( processId );
			return ( null, processStart == null || lists.Any( l => l.Timestamp >= processStart ) );
		}

		private List<AutomaticDestinationWithTimestamp> LoadLists()
		{
			var lists = new List<AutomaticDestinationWithTimestamp>();
			foreach( var file in Directory.GetFiles( jumpListDir, JumpListFilePattern ) )
			{
				try
				{
					var timestamp = File.GetLastWriteTimeUtc( file );
					// A list is read again only when its file changed since it was loaded.
					if( !loadedLists.TryGetValue( file, out var loaded ) || loaded.Timestamp != timestamp )
					{
						AutomaticDestination destination = null;
						IOHelper.PerformIOActionWithRetry( () => destination = new AutomaticDestination( file ) );
						loadedLists[ file ] = loaded = new AutomaticDestinationWithTimestamp( destination, timestamp );
					}

					lists.Add( loaded );
				}
				catch( Exception e )
				{
					ApplicationLog.WriteError( e );
				}
			}

			return lists;
		}

		private static DateTime? GetProcessStartUtc( int processId )
		{
			try
			{
				using var process = Process.GetProcessById( processId );
				return process.StartTime.ToUniversalTime();
			}
			catch( Exception )
			{
				// A process that is gone or cannot be read gives no start to wait for.
				return null;
			}
		}
	}
}
