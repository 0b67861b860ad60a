using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Plugins.CustomTitle
{
	public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
	{
		private readonly PluginContext pluginContext;

		public CustomTitlePluginServiceConfigurator( PluginContext pluginContext )
		{
			this.pluginContext = pluginContext;
		}

		/// <summary>
		/// Shared rules lie beside the plug-in's assembly, per-user rules in its content folder;
		/// recent files come from the user's jump-list folder.
		/// </summary>
		public void ConfigureServices( IServiceCollection services )
		{
			var jumpListDir = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.ApplicationData ), "Microsoft", "Windows", "Recent", "AutomaticDestinations" );
			services.AddSingleton<IDocumentRetreiver>( _ => new CustomTitleRetreiver(
				Path.GetDirectoryName( typeof( CustomTitleRetreiver ).Assembly.Location ),
				pluginContext.ContentDir,
				new JumpListRecentFileRetriever( jumpListDir ) ) );
		}
	}
}
