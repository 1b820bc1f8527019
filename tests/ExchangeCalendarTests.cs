using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace Tests;

[Collection("calendar server")]
public class ExchangeCalendarTests : PluginHostTest
{
    const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    static readonly DateTime December1 = new DateTime(2026, 12, 1);

    public ExchangeCalendarTests() : base(typeof(ExchangeCalendarPlugin).Assembly)
    {
    }

    ExchangeCalendarTimeline Office365Timeline(string token = "token-ann", params string[] calendars)
    {
        var timeline = (ExchangeCalendarTimeline)host.TimelineTypes.Create(Type, Type);
        timeline.AccessToken = token;
        timeline.ValidUntilUtc = "2099-01-01T00:00:00Z";
        timeline.SerializedTokenCache = Array.Empty<int>();
        timeline.SelectedCalendars = calendars;
        return timeline;
    }

    string[] DayView(Timeline timeline, DateTime day) => Lines(host.LoadDayView(timeline, day, day.AddDays(1)).Activities);

    [Fact]
    public void Load_RegistersTimelineTypeSourceTypeWizardLoaderAndFetcher()
    {
        AssertRegistered<ExchangeCalendarTimeline, ExchangeCalendarDayViewLoader, ExchangeCalendarActivityFetcher, AddExchangeCalendarSourceTimelineViewModel>(Type);
        Assert.True(host.TimelineTypes.TimelineTypes[Type].AllowMultipleInstances);
        var icon = host.SourceTypes.SourceTypes[Type].Icon32Path;
        Assert.NotNull(typeof(ExchangeCalendarPlugin).Assembly.GetManifestResourceStream(icon));
    }

    [Fact]
    public void DayView_SelectedCalendarsEventsInRange_OneGroupPerCalendar()
    {
        Assert.Equal(new[]
        {
            "01 00:00-02 00:00 Release day [Work D13438] inactive",
            "01 09:00-01 09:15 Standup @Room 1 <Team> [Work D13438]",
            "01 13:00-01 14:30 Planning [Work D13438]",
            "01 17:00-01 18:00 Dentist @Main St [Home 0078D4]",
            "01 23:00-02 00:00 Late film [Home 0078D4]",
        }, DayView(Office365Timeline(calendars: new[] { "work", "home" }), December1));
    }

    [Fact]
    public void Activities_NewestFirst_UntitledAsNoTitleEvent()
    {
        var activities = host.FetchActivities(Office365Timeline(calendars: "work"), December1.AddDays(1), December1.AddDays(2)).ToArray();
        Assert.Equal(new[] { "03 15:00-03 16:00 Retro [Work D13438]", "02 10:00-02 11:00 No title event [Work D13438]" }, Lines(activities));
    }

    [Fact]
    public void Legacy_EmailAndPasswordTimeline_ReadThroughExchangeWebServices()
    {
        var timeline = (ExchangeCalendarTimeline)host.TimelineTypes.Create(Type, Type);
        timeline.Email = "ann@example.com";
        timeline.Password = Convert.ToBase64String("secret"u8.ToArray());
        Assert.Equal(new[]
        {
            "01 00:00-02 00:00 Release day [ManicTime/ExchangeCalendar 165B6B] inactive",
            "01 09:00-01 09:15 Standup @Room 1 <Team> [ManicTime/ExchangeCalendar 165B6B]",
            "01 13:00-01 14:30 Planning [ManicTime/ExchangeCalendar 165B6B]",
        }, DayView(timeline, December1));

        timeline.Password = Convert.ToBase64String("wrong"u8.ToArray());
        Assert.Contains("401", Assert.ThrowsAny<Exception>(() => DayView(timeline, December1)).GetBaseException().Message);
    }

    [Fact]
    public void DayView_NoSelectedCalendars_DefaultCalendarInOneDefaultGroup_AllDayEventOnlyOnItsDay()
    {
        Assert.Equal(new[] { "02 10:00-02 11:00  [ManicTime/ExchangeCalendar 165B6B]" },
            DayView(Office365Timeline(), December1.AddDays(1)));
    }

    [Fact]
    public void DayView_RefusedToken_ReachesOnLoadCompleteAsException()
    {
        var timeline = Office365Timeline("token-bob", "work");
        var (results, error) = BeginLoad(December1, timeline);
        Assert.Null(results);
        Assert.Contains("401", error.GetBaseException().Message);
    }

    [Fact]
    public void EachTimeline_UsesItsOwnStoredToken()
    {
        Assert.ThrowsAny<Exception>(() => DayView(Office365Timeline("token-bob", "home"), December1));
        Assert.Equal(2, DayView(Office365Timeline("token-ann", "home"), December1).Length);
        Assert.ThrowsAny<Exception>(() => DayView(Office365Timeline("token-bob", "home"), December1));

        // two timelines in one load: each gets its own calendars' events
        var (work, home) = (Office365Timeline(calendars: "work"), Office365Timeline(calendars: "home"));
        var (results, error) = BeginLoad(December1, work, home);
        Assert.Null(error);
        Assert.Equal(3, results[work].Activities.Length);
        Assert.Equal(new[] { "Dentist @Main St", "Late film" }, results[home].Activities.Select(a => a.DisplayName));
    }

    [Fact]
    public void TimelineWithNoSource_GivesError()
    {
        var error = Assert.ThrowsAny<Exception>(() => DayView(host.TimelineTypes.Create(Type, Type), December1));
        Assert.Equal("Timeline is not connected to any calendar source", error.Message);
    }
}
