/*
 * Turns a tracked application's window title into document info, using tab-separated regex rules
 * read from a local rules file and a common rules file. GetDocument runs under a lock. It first
 * checks a recent-file cache, then tries each rule whose process name matches, extracting a name
 * and a group either by regex replacement or by taking the first non-empty capture group. Rules
 * load lazily, and the first read of the local rules path starts a file watcher. The watcher's
 * Changed event clears the rule array, so the next call reloads both files.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DoNotCache, CallOrder = 11)]
	public class CustomTitleRetreiver
		: IDocumentRetreiver, IDisposable
	{
		#region [Settings]

		/// <summary>
		/// One line of a rules file; the tab-separated columns map in order to process, title
		/// pattern, file pattern, title replacement and file replacement.
		/// </summary>
		class TitleRule
		{
			/// <summary>
			/// Process name
			/// </summary>
			public string ProcessName { get; set; }

			/// <summary>
			/// Title match RegExp
			/// </summary>
			public string TitlePattern { get; set; }

			/// <summary>
			/// Document Name match RegExp
			/// </summary>
			public string FilePattern { get; set; }

			/// <summary>
			/// Title match RegExp Replace
			/// </summary>
			public string TitleReplacement { get; set; }

			/// <summary>
			/// Document Name match RegExp Replace
			/// </summary>
			public string FileReplacement { get; set; }
		}

		private readonly string commonRulesDir;
		private readonly string localRulesDir;

		public string GetCommonRulesFilePath()
		{
			return Path.Combine( commonRulesDir, Resources.CustomTitleRulesFile );
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine( localRulesDir, Resources.LocalCustomTitleRulesFile );
		}

		private string _localRulesFilePath;

		/// <summary>
		/// The first read caches the path and also starts the watcher, so the watcher is created
		/// once, during the first rule load.
		/// </summary>
		private string localRulesFilePath
		{
			get
			{
				if( _localRulesFilePath == null )
				{
					_localRulesFilePath = GetLocalRulesFilePath();
					createAndWatchLocalRulesFile();
				}

				return _localRulesFilePath;
			}
		}

		private string _commonRulesFilePath;

		private string commonRulesFilePath
		{
			get
			{
				return _commonRulesFilePath = _commonRulesFilePath ?? GetCommonRulesFilePath();
			}
		}

		#endregion


		/// <summary>
		/// object to lock other threads, ManicTime can do many requests...
		/// </summary>
		private readonly object _lockObj = new object();
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;
		private CustomTitleFileWatcher customTitleFileWatcher;
		private TitleRule[] _retrievalRules;

		private TitleRule[] retrievalRules
		{
			get
			{
				// Local rules come before common ones. TitleRule has no equality override, so
				// Union compares by reference and keeps identical lines from both files.
				return _retrievalRules = _retrievalRules ?? LoadRules( localRulesFilePath ).Union( LoadRules( commonRulesFilePath ) ).ToArray();
			}
		}

		public CustomTitleRetreiver( string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever )
		{
			this.commonRulesDir = commonRulesDir;
			this.localRulesDir = localRulesDir;

			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			this.recentFileCache = new RecentFileCache();
		}

		public DocumentInfo GetDocument( ApplicationInfo application )
		{
			lock( _lockObj )
			{
				if( retrievalRules == null )
					return null;
				var document = recentFileCache.GetOrClearFromCache( application );
				if( document != null )
					return document;

				// Rules are tried in file order, and the first rule that yields a non-empty name
				// returns a result.
				foreach( var rule in retrievalRules.Where( r => String.Equals( application.ProcessName, r.ProcessName, StringComparison.CurrentCultureIgnoreCase ) ) )
				{
					// Get document name and replace
					String documentName = "";
					String documentGroup = "";
					String temp;
					if( rule.TitleReplacement != null )
					{
						// If the title pattern never matches, this rule is skipped entirely rather
						// than giving an empty name.
						if( !TryReplace( application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out temp ) )
							continue;
						documentName = temp;
					}
					else
					{
						// Without a replacement, the name is the first capture group that is
						// non-empty after trimming. For example, "(.*) - (Editor)" on "a.txt -
						// Editor" gives "a.txt". With no groups or no match, the name stays empty
						// and the rule falls through at the check below.
						Match match = Regex.Match( application.WindowTitle, rule.TitlePattern );
						if( match.Success && match.Groups.Count >= 2 )
						{
							for( int i = 1; i < match.Groups.Count; i++ )
							{
								documentName = match.Groups[ i ].ToString().Trim();
								if( !String.IsNullOrEmpty( documentName ) )
									break;
							}
						}
					}

					// Get document group and replace
					if( rule.FilePattern != null )
					{
						if( rule.FileReplacement != null )
						{
							if( !TryReplace( application.WindowTitle, rule.FilePattern, rule.FileReplacement, out temp ) )
								continue;
							documentGroup = temp;
						}
						else
						{
							Match match = Regex.Match( application.WindowTitle, rule.FilePattern );
							if( match.Success && match.Groups.Count >= 2 )
							{
								for( int i = 1; i < match.Groups.Count; i++ )
								{
									documentGroup = match.Groups[ i ].ToString().Trim();
									if( !String.IsNullOrEmpty( documentGroup ) )
										break;
								}
							}
						}
					}
					else
					{
						// With no file pattern, the group reuses the extracted name.
						documentGroup = documentName;
					}

					if( !String.IsNullOrEmpty( documentName ) )
					{
						if( jumpListRecentFileRetriever.IsEnabled )
						{
							var (jumpListFileName, isRecentFilesFromBeginning) = jumpListRecentFileRetriever.GetRecentFilePathDocument( documentName, application.ProcessId.Value );

							DocumentInfo documentInfo = new DocumentInfo { DocumentGroupName = documentName, DocumentName = jumpListFileName ?? documentGroup, DocumentType = Resources.DocumentTypeName };
							if( isRecentFilesFromBeginning )
							{
								// If the jump list found no file and the retry limit is not yet
								// exceeded, the result is returned uncached so a later call can
								// try the lookup again.
								if( jumpListFileName is null && !recentFileCache.CheckJumpListFileRetryExceeded( true ) )
										return documentInfo;

								recentFileCache.Cache( application, documentInfo );
							}

							return documentInfo;
						}
						else
						{
							var documentInfo = new DocumentInfo()
							{
								DocumentGroupName = documentName,
								DocumentName = documentGroup,
								DocumentType = Resources.DocumentTypeName
							};
							recentFileCache.Cache( application, documentInfo );
							return documentInfo;
						}
					}
				}
			}

			return null;
		}

		private bool TryReplace( string text, string matchPattern, string replacePatten, out string replacedText )
		{
			int replacementCount = 0;
			// Regex.Replace returns the input unchanged when nothing matches, so the evaluator
			// counts matches to tell "no match" apart from "replaced". For example, "(.+) -
			// Editor" with "$1" on "a.txt - Editor" yields "a.txt" with a count of 1.
			replacedText = Regex.Replace( text, matchPattern, ( match ) =>
			{
				replacementCount++;
				return match.Result( replacePatten );
			} );
			return replacementCount > 0;
		}

		public void Dispose()
		{
			// This takes the same lock as GetDocument, which may be creating the watcher through
			// the lazy path property.
			lock( _lockObj )
			{
				clearWatcher();
			}
		}

		private void createAndWatchLocalRulesFile()
		{
			try
			{
				// Removing any previous watcher first keeps a single subscription to
				// updateRetrievalRules.
				clearWatcher();

				customTitleFileWatcher = new CustomTitleFileWatcher( localRulesFilePath );

				customTitleFileWatcher.Changed += updateRetrievalRules;
				customTitleFileWatcher.Start();
			}
			catch( Exception e )
			{
				ApplicationLog.WriteError( e );
			}
		}

		private void clearWatcher()
		{
			if( customTitleFileWatcher != null )
			{
				customTitleFileWatcher.Changed -= updateRetrievalRules;
				customTitleFileWatcher.Stop();
				customTitleFileWatcher = null;
			}
		}

		private void updateRetrievalRules( object sender, EventArgs e )
		{
			lock( _lockObj )
			{
				// Only the rules are cleared. The path stays cached, so the existing watcher is
				// kept and the next GetDocument reloads both files.
				_retrievalRules = null;
			}
		}

		private static TitleRule[] LoadRules( string path )
		{
			try
			{
				String fileContents = "";
				// A missing file leaves the contents empty, which yields an empty rule array.
				IOHelper.PerformIOActionWithRetry( () =>
				{
					if( File.Exists( path ) )
						fileContents = File.ReadAllText( path, Encoding.UTF8 );
				} );

				// Lines starting with "#" are skipped. A tab is required after the first
				// character, so each kept line has at least two fields and fields[1] is safe.
				return fileContents.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries )
							.Where( line => !line.StartsWith( "#" ) && line.IndexOfAny( new[] { '\t' } ) > 0 )
							.Select( line =>
							{
								var fields = line.Split( '\t', StringSplitOptions.None );
								return new TitleRule
								{
									ProcessName = fields[ 0 ].Trim(),
									TitlePattern = fields[ 1 ].Trim(),
									FilePattern = GetRulePart( fields, 2 ),
									TitleReplacement = GetRulePart( fields, 3 ),
									FileReplacement = GetRulePart( fields, 4 )
								};
							} ).ToArray();
			}
			catch( Exception e )
			{
				ApplicationLog.WriteError( e );
			}
			return new TitleRule[ 0 ];
		}

		/// <summary>
		/// Returns null for a column that is absent or blank after trimming; GetDocument treats
		/// null as "option not set".
		/// </summary>
		internal static string GetRulePart( string[] fields, int index )
		{
			if( fields.Length <= index )
				return null;

			var fieldStr = fields[ index ]?.Trim();
			if( fieldStr is not null && !String.IsNullOrEmpty( fieldStr ) )
				return fieldStr;

			return null;
		}
	}
}
