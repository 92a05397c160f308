/*
 * Tests CallHistory and DayStatistics. CallHistory loads its records from a JSON file, and a file
 * that cannot be parsed gives an empty history. Add puts the new record first, drops the oldest
 * beyond MaxRecords, saves and raises Changed. ExportCsv writes semicolon-separated rows with
 * Russian headers and labels. DayStatistics.For counts one calendar day of records, totals and
 * averages their talk time, buckets them by hour and counts the previous day for comparison.
 */
using System.Text.Json;
using AlterPhone.Core.History;

namespace AlterPhone.Tests.Core;

public class HistoryTests
{
    /// <summary>
    /// Answered is set from the duration, so a 0-second record counts as not answered.
    /// </summary>
    private static CallRecord Rec(string number, CallDirection dir, DateTime at, int seconds = 0) =>
        new() { Number = number, Direction = dir, StartedAt = at, DurationSeconds = seconds, Answered = seconds > 0 };

    [Fact]
    public void AddTrimsOldestSavesAndExportsCsv()
    {
        var file = Path.Combine(TestEnv.NewDir(), "history.json");
        var t = new DateTime(2026, 3, 5, 9, 7, 1);
        // Seeds a full file, old0 to old(MaxRecords-1), all at one time; the old1998 assertion
        // below implies MaxRecords is 2000.
        File.WriteAllText(file, JsonSerializer.Serialize(
            Enumerable.Range(0, CallHistory.MaxRecords).Select(i => Rec("old" + i, CallDirection.Outgoing, t)).ToList()));
        var history = new CallHistory(file);
        var changed = 0;
        history.Changed += () => changed++;

        // The name holds a quote and a semicolon, so the CSV field must be quoted with its inner
        // quote doubled.
        history.Add(new CallRecord { Number = "+7495", Name = "a\"b;c", Direction = CallDirection.Missed, StartedAt = t, AccountTitle = "Работа" });

        Assert.Equal(1, changed);
        var reloaded = new CallHistory(file).Records;
        Assert.Equal(CallHistory.MaxRecords, reloaded.Count);
        // Records are kept newest first: the new record is at index 0 and old1999, last in the
        // full file, was trimmed, leaving old1998 at the end.
        Assert.Equal(("+7495", CallDirection.Missed, "old1998"), (reloaded[0].Number, reloaded[0].Direction, reloaded[reloaded.Count - 1].Number));
        // Direction is written to JSON as its enum name, not as a number.
        Assert.Contains("\"Missed\"", File.ReadAllText(file));
        var csv = history.ExportCsv().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        Assert.StartsWith("Дата;Время;Аккаунт;Направление;Номер", csv[0]);
        // Traced row: date dd.MM.yyyy, time, account, direction label, number, quoted name,
        // duration 0, answered "нет", then three empty fields.
        Assert.Equal("05.03.2026;09:07:01;Работа;Пропущенный;+7495;\"a\"\"b;c\";0;нет;;;", csv[1]);
        Assert.StartsWith("05.03.2026;09:07:01;;Исходящий;old0;", csv[2]);
    }

    [Fact]
    public void UnreadableFileStartsEmptyAndUnknownIdChangesNothing()
    {
        var file = Path.Combine(TestEnv.NewDir(), "history.json");
        File.WriteAllText(file, "not json");
        var history = new CallHistory(file);
        Assert.Empty(history.Records);
        var changed = 0;
        history.Changed += () => changed++;
        // An id that matches no record changes nothing and raises no Changed.
        history.Update("nope", r => r.Number = "x");
        Assert.Equal(0, changed);
    }

    [Fact]
    public void DayStatisticsCountsTheDay()
    {
        var day = new DateTime(2026, 3, 5);
        var records = new[]
        {
            Rec("1", CallDirection.Outgoing, day.AddHours(9), 60),
            Rec("2", CallDirection.Outgoing, day.AddHours(9).AddMinutes(5)),
            Rec("3", CallDirection.Incoming, day.AddHours(10), 120),
            Rec("4", CallDirection.Incoming, day.AddHours(10).AddMinutes(1), 30),
            Rec("5", CallDirection.Missed, day.AddHours(11)),
            Rec("6", CallDirection.Missed, day.AddHours(11)),
            Rec("7", CallDirection.Missed, day.AddHours(23).AddMinutes(59)),
            Rec("8", CallDirection.Outgoing, day.AddMinutes(-1), 600),
        };

        // Called with 15:00 of the day: records 1 to 7, including the one at 23:59, count as that
        // day, while record 8, a minute before midnight, belongs to the previous day.
        var s = DayStatistics.For(records, day.AddHours(15));

        // Records 1–7: outgoing 1 and 2, incoming 3 and 4, missed 5, 6 and 7.
        Assert.Equal((7, 2, 2, 3), (s.Total, s.Outgoing, s.Incoming, s.Missed));
        // Talk time sums 60 + 120 + 30 = 210 s; the average below divides by the three answered
        // calls, 210 / 3 = 70 s, so 0-second calls are left out.
        Assert.Equal(TimeSpan.FromSeconds(210), s.TalkTime);
        Assert.Equal(TimeSpan.FromSeconds(70), s.AverageCall);
        Assert.Equal(TimeSpan.FromSeconds(120), s.LongestCall);
        Assert.Equal(40, s.AnswerRatePercent); // 3 of 5 received were missed
        Assert.Equal(9, s.BusiestHour);        // 9, 10 and 11 tie at 2; the earliest wins
        Assert.Equal(24, s.Hours.Count);
        Assert.Equal(new HourBucket(11, 0, 0, 2), s.Hours[11]);
        // Only record 8 falls on the previous day.
        Assert.Equal(1, s.PreviousDayTotal);
        Assert.Equal(day, s.Day);
    }

    [Fact]
    public void EmptyDayHasFullRateAndNoBusiestHour()
    {
        // With no records the answer rate is 100, the average is zero and no hour is the busiest.
        var s = DayStatistics.For([], DateTime.Today);
        Assert.Equal((0, 100, (int?)null, TimeSpan.Zero), (s.Total, s.AnswerRatePercent, s.BusiestHour, s.AverageCall));
    }
}
