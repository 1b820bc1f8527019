using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Google.Apis.Calendar.v3.Data;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

[Collection("calendar server")]
public class GoogleCalendarTests : PluginHostTest
{
    const string Type = GoogleCalendarPlugin.TimelineTypeName;
    static readonly DateTime December1 = new DateTime(2026, 12, 1);

    public GoogleCalendarTests() : base(typeof(GoogleCalendarPlugin).Assembly)
    {
        // the tokens that a sign-in would have stored, still valid
        foreach (var (key, token) in new[] { ("ann", "token-ann"), ("bob", "token-bob") })
            File.WriteAllText(Path.Combine(plugin.Context.ContentDir, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + key),
                $"{{\"access_token\":\"{token}\",\"token_type\":\"Bearer\",\"expires_in\":3153600000,\"IssuedUtc\":\"{DateTime.UtcNow:O}\"}}");
    }

    GoogleCalendarTimeline Timeline(string key = "ann", params string[] calendars)
    {
        var timeline = (GoogleCalendarTimeline)host.TimelineTypes.Create(Type, Type);
        timeline.TimelineKey = key;
        timeline.CalendarsToShow = calendars.Length > 0 ? calendars : new[] { "work", "home" };
        return timeline;
    }

    Activity[] DayView(Timeline timeline, DateTime from) => host.LoadDayView(timeline, from, from.AddDays(1)).Activities;

    [Fact]
    public void Load_RegistersTimelineTypeSourceTypeWizardLoaderAndFetcher()
    {
        AssertRegistered<GoogleCalendarTimeline, GoogleCalendarDayViewLoader, GoogleCalendarActivityFetcher, AddGoogleCalendarTimelineViewModel>(Type);
    }

    [Fact]
    public void DayView_OneGroupPerCalendarInItsPaletteColour_DescriptionInDetailsAndTooltip()
    {
        var activities = DayView(Timeline(), December1);
        Assert.Equal(new[]
        {
            "01 00:00-02 00:00 Release day [Work 7986CB] inactive",
            "01 09:00-01 09:15 Standup (Room 1 ) [Work 7986CB]",
            "01 13:00-01 14:30 Planning [Work 7986CB]",
            "01 17:00-01 18:00 Dentist (Main St ) [Home 33B679]",
            "01 23:00-02 00:00 Late film [Home 33B679]",
        }, Lines(activities));
        Assert.Equal(("Daily sync", "Standup (Room 1 )" + Environment.NewLine + "Daily sync"),
            (activities[1].DetailsDescription, activities[1].TooltipDescription));
    }

    [Fact]
    public void Activities_EachDayNewestFirst()
    {
        var activities = host.FetchActivities(Timeline(calendars: "home"), December1, December1.AddDays(1)).ToArray();
        Assert.Equal(new[]
        {
            "02 00:00-02 01:00 Late film [Home 33B679]",
            "01 23:00-02 00:00 Late film [Home 33B679]",
            "01 17:00-01 18:00 Dentist (Main St ) [Home 33B679]",
        }, Lines(activities));
    }

    [Fact]
    public void AllDayEvents_OnlyOnTheirDay_UnderDayStartShift()
    {
        host.Settings.Set("day_start_shift", "04:00");
        var timeline = Timeline(calendars: "work");
        Assert.Contains("01 04:00-02 04:00 Release day [Work 7986CB] inactive", Lines(DayView(timeline, December1.AddHours(4))));
        // the day before, whose shifted range still overlaps the event's first hours
        Assert.DoesNotContain(DayView(timeline, December1.AddDays(-1).AddHours(4)), a => a.DisplayName == "Release day");
    }

    [Fact]
    public void Palette_IsLoadedOnce()
    {
        DayView(Timeline(calendars: "work"), December1);
        host.Plugins[0].Services.GetRequiredService<GoogleCalendarService>().CalendarColors =
            new Dictionary<string, ColorDefinition> { ["1"] = new ColorDefinition { Background = "#010203" } };
        Assert.All(DayView(Timeline(calendars: "work"), December1), a => Assert.Equal(0x010203, a.Group.Color));
    }

    [Fact]
    public void RefusedToken_ReachesLoadersCallbackAsException()
    {
        var timeline = Timeline("bob");
        var (results, error) = BeginLoad(December1, timeline);
        Assert.Null(results[timeline]);
        Assert.Contains("Unauthorized", error.GetBaseException().Message);
    }

    [Fact]
    public void Wizard_EditingTimelineWithRefusedToken_ShowsTheError_StatusNotified()
    {
        var wizard = (AddGoogleCalendarTimelineViewModel)host.SourceTypes.AddTimelineViewModelFactories[Type]();
        wizard.State = new TimelineEditorWizardState { EditedTimeline = Timeline("bob") };
        var shown = new TaskCompletionSource();
        var changed = new List<string>();
        wizard.PropertyChanged += (_, e) => { changed.Add(e.PropertyName); if (e.PropertyName == "Error") shown.TrySetResult(); };
        wizard.OnViewLoaded(false);
        Assert.True(shown.Task.Wait(TimeSpan.FromSeconds(30)));
        Assert.Contains("Unauthorized", wizard.Error.Message);

        wizard.ConnectionStatusVisible = true;
        Assert.Contains("ConnectionStatusVisible", changed);
    }
}
