using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace Tests;

public class OutlookCalendarTests : PluginHostTest
{
    const string Type = OutlookCalendarPlugin.TimelineTypeName;

    public OutlookCalendarTests() : base(typeof(OutlookCalendarPlugin).Assembly)
    {
    }

    [Fact]
    public void Load_RegistersTimelineTypeSourceTypeWizardLoaderAndFetcher()
    {
        AssertRegistered<OutlookCalendarTimeline, OutlookCalendarDayViewLoader, OutlookCalendarActivityFetcher, AddOutlookCalendarSourceTimelineViewModel>(Type);
    }

    [Fact]
    public void DayView_WithoutOutlook_ReachesCallbackAsException()
    {
        var timeline = (OutlookCalendarTimeline)host.TimelineTypes.Create(Type, Type);
        timeline.OutlookCalendars = new List<OutlookCalendar> { new OutlookCalendar { Name = "Calendar" } };
        var (results, error) = BeginLoad(new DateTime(2026, 12, 1), timeline);
        Assert.Null(results[timeline]);
        Assert.NotNull(error);
        Assert.ThrowsAny<Exception>(() => host.FetchActivities(timeline, new DateTime(2026, 12, 1), new DateTime(2026, 12, 1)).ToArray());
    }

    [Fact]
    public async Task Wizard_WithoutOutlook_ShowsError_SavesPickedFoldersWithCategories()
    {
        var wizard = (AddOutlookCalendarSourceTimelineViewModel)host.SourceTypes.AddTimelineViewModelFactories[Type]();
        wizard.State = new TimelineEditorWizardState();
        wizard.OnViewLoaded(false);
        Assert.NotNull(wizard.Error);
        Assert.Empty(wizard.CalendarList);
        Assert.False(await wizard.CanMoveToNextPage());

        wizard.CalendarList = new[]
        {
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Work", Id = "w" }, IsChecked = true },
            new OutlookCalendarModelItem { OutlookCalendarFolder = new OutlookCalendarFolder { Name = "Home", Id = "h" } },
        };
        wizard.UseCategories = true;
        Assert.True(await wizard.CanMoveToNextPage());
        var timeline = Assert.IsType<OutlookCalendarTimeline>(Assert.Single(wizard.State.AddedTimelines));
        Assert.True(timeline.UseCategories);
        Assert.Equal(("Work", "w"), (timeline.OutlookCalendars.Single().Name, timeline.OutlookCalendars.Single().OutlookCalendarId));
    }

    static Group NamedGroup(string name) => new Group { DisplayName = name };

    [Fact]
    public void Groups_ByFirstCategory_ElseDefault()
    {
        var groups = new OutlookGroups { NamedGroup("Red"), NamedGroup("Blue") };
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));
        var calendar = NamedGroup("Calendar");
        groups.SetDefaultGroup(calendar);

        Assert.Equal("Red", groups.GetGroup("Red").DisplayName);
        Assert.Equal("Blue", groups.GetGroup("Blue, Red").DisplayName);
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup("Green"));
    }

    [Fact]
    public void OutlookColors_LastOneMapped_PastItOutOfRange()
    {
        Assert.Equal(ColorHelper.RgbValuesToColor(0x44, 0x45, 0x65), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
