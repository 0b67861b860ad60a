using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

[Collection("host")]
public class PluginLoadingTests(HostFixture fixture)
{
    [Fact]
    public void Host_loads_the_plugins_and_their_registrations_and_reports_the_one_that_fails()
    {
        var registries = fixture.Host.Registries;
        foreach (var type in new[] { "ManicTime/ExchangeCalendar", "ManicTime/GoogleCalendar", "ManicTime/OutlookCalendar" })
        {
            Assert.Contains(type, registries.TimelineTypes.Keys);
            Assert.Contains(type, registries.TimelineFactories.Keys);
            Assert.Contains(type, registries.SourceTypes.Keys);
            Assert.Contains(type, registries.DayViewLoaders.Keys);
            Assert.Contains(type, registries.ActivityFetchers.Keys);
            Assert.Contains(type, registries.Wizards.Keys);
        }

        // A timeline without stored properties shows the plug-in's default name string as is.
        Assert.Equal("ManicTime_Plugin_ExchangeCalendar_Name_Default", fixture.Timeline("ManicTime/ExchangeCalendar").DisplayName);
        // Only Acrobat and CustomTitle register document retrievers, in load order.
        Assert.Equal(new[] { "AcrobatRetreiver", "CustomTitleRetreiver" }, fixture.Host.DocumentRetreivers.Select(r => r.GetType().Name));
        // Plugins.Socket is the only failure, and the other plug-ins still load.
        var failure = Assert.Single(fixture.Host.Failures);
        Assert.Equal("Plugins.Socket", failure.Plugin);
        Assert.IsType<NotSupportedException>(failure.Error);
    }

    [Fact]
    public void Acrobat_retriever_gives_no_document_without_COM_and_none_for_other_processes()
    {
        var acrobat = fixture.Host.DocumentRetreivers.Single(r => r is Plugins.Acrobat.AcrobatRetreiver);

        // Without COM, even the Acrobat process yields no document.
        Assert.Null(acrobat.GetDocument(new ApplicationInfo { ProcessName = "Acrobat", ProcessId = 4242, WindowTitle = "report.pdf - Adobe Acrobat" }));
        Assert.Null(acrobat.GetDocument(new ApplicationInfo { ProcessName = "notepad", ProcessId = 4242, WindowTitle = "report.pdf - Adobe Acrobat" }));
    }
}
