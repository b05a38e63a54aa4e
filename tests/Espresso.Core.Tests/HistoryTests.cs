namespace Espresso.Core.Tests;

public sealed class HistoryTests
{
    static readonly DateTime Day = new(2026, 3, 10);

    [Fact]
    public void DownTimesRunFromSleepOrShutdownToTheNextWakeOrStart()
    {
        // Events are listed newest first. The oldest "Woke up" has no earlier sleep or shutdown,
        // so it opens no down time.
        List<PowerEvent> events =
        [
            new(Day.AddHours(8), "Woke up", "", false),
            new(Day.AddHours(1), "Went to sleep", "", true),
            new(Day.AddHours(-1), "Started", "", false),
            new(Day.AddHours(-2), "Shut down", "", true),
            new(Day.AddHours(-3), "Woke up", "", false),
        ];
        var downs = SleepLog.DownTimes(events);

        Assert.Equal([(Day.AddHours(-2), Day.AddHours(-1)), (Day.AddHours(1), Day.AddHours(8))], downs);
        // Only the sleep from hour 1 falls inside the window from midnight to 6:00. That gives 5
        // hours, or 18000 seconds.
        Assert.Equal(5 * 3600, SleepLog.Overlap(Day, Day.AddHours(6), downs));
        Assert.Equal(0, SleepLog.Overlap(Day.AddHours(9), Day.AddHours(10), downs));
    }

    [Fact]
    public void ASchedulesWindowMayCrossMidnightAndStartEqualToEndIsAWholeDay()
    {
        // Start and End are minutes after midnight, so 22 * 60 is 22:00.
        var night = new Schedule { Start = 22 * 60, End = 6 * 60 };
        Assert.Equal(Day.AddDays(1).AddHours(6), night.OpenUntil(Day.AddHours(23)));
        // At 2:00 the window opened the evening before, so it closes at 6:00 the same day.
        Assert.Equal(Day.AddHours(6), night.OpenUntil(Day.AddHours(2)));
        Assert.Null(night.OpenUntil(Day.AddHours(12)));
        // At 8:00 with Start equal to End, the window runs a full 24 hours, to 8:00 the next day.
        Assert.Equal(Day.AddDays(1).AddHours(8), new Schedule { Start = 480, End = 480 }.OpenUntil(Day.AddHours(8)));
    }

    [Fact]
    public void PowercfgsAnswerIsReadIntoRows()
    {
        const string answer = "DISPLAY:\r\n[PROCESS] \\Device\\HarddiskVolume3\\Firefox\\firefox.exe\r\nVideo Wake Lock\r\n\r\n" +
            "SYSTEM:\r\n[DRIVER] Realtek High Definition Audio\r\nAn audio stream is currently in use.\r\n" +
            "[PROCESS] \\Device\\HarddiskVolume3\\Espresso\\Espresso.exe\r\nEspresso: rule \"Sound is playing\" (screen may turn off)\r\n\r\n" +
            "AWAYMODE:\r\nNone.\r\n\r\nEXECUTION:\r\nNone.\r\n";

        // Blank lines separate requests and "None." sections yield no rows. Only the Espresso.exe
        // request is expected to carry true.
        Assert.Equal(
        [
            new Blocker("Keeps the screen on", "\\Device\\HarddiskVolume3\\Firefox\\firefox.exe", "Video Wake Lock", false),
            new Blocker("Keeps the PC awake", "Realtek High Definition Audio", "An audio stream is currently in use.", false),
            new Blocker("Keeps the PC awake", "\\Device\\HarddiskVolume3\\Espresso\\Espresso.exe", "Espresso: rule \"Sound is playing\" (screen may turn off)", true),
        ], Requests.Read(answer));
    }
}
