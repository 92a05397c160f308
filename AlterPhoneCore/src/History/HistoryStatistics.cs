/*
 * Builds one day's call summary from a list of records: counts by direction, talk time over
 * answered calls, an answer rate for received calls, a 24-slot hourly breakdown with its busiest
 * hour, and the previous day's total for comparison.
 */
namespace AlterPhone.Core.History;

/// <summary>Звонки по часам.</summary>
public sealed record HourBucket(int Hour, int Outgoing, int Incoming, int Missed)
{
    public int Total => Outgoing + Incoming + Missed;
}

public sealed record DayStatistics(
    DateTime Day,
    int Total,
    int Outgoing,
    int Incoming,
    int Missed,
    TimeSpan TalkTime,
    TimeSpan AverageCall,
    TimeSpan LongestCall,
    int AnswerRatePercent,
    int? BusiestHour,
    IReadOnlyList<HourBucket> Hours,
    int PreviousDayTotal)
{
    /// <summary>
    /// Расчёт статистики — в ядре, без UI.
    /// AnswerRatePercent — доля принятых среди входящих: пропущено 3 из 5 входящих дают 40%.
    /// </summary>
    public static DayStatistics For(IEnumerable<CallRecord> records, DateTime day)
    {
        var all = records.ToList();
        // Only the date part is compared, so day may carry any time of day.
        var dayRecords = all.Where(r => r.StartedAt.Date == day.Date).ToList();
        var answered = dayRecords.Where(r => r.Answered).ToList();

        // Talk time, average and longest call count only answered calls; unanswered calls add
        // nothing even if they have a duration.
        var talk = TimeSpan.FromSeconds(answered.Sum(r => r.DurationSeconds));
        // Received means incoming plus missed; 4 incoming and 1 missed give 80%, and a day with no
        // received calls reports 100.
        var received = dayRecords.Count(r => r.Direction is CallDirection.Incoming or CallDirection.Missed);
        var incoming = dayRecords.Count(r => r.Direction == CallDirection.Incoming);

        var hours = Enumerable.Range(0, 24).Select(h =>
        {
            var bucket = dayRecords.Where(r => r.StartedAt.Hour == h).ToList();
            return new HourBucket(
                h,
                bucket.Count(r => r.Direction == CallDirection.Outgoing),
                bucket.Count(r => r.Direction == CallDirection.Incoming),
                bucket.Count(r => r.Direction == CallDirection.Missed));
        }).ToList();
        // Ties go to the earliest hour, so 3 calls at 09 and 3 at 14 give 9; with no calls
        // BusiestHour is null.
        var busiest = hours.Where(b => b.Total > 0).OrderByDescending(b => b.Total).ThenBy(b => b.Hour).FirstOrDefault();

        // PreviousDayTotal counts over the full list, which is why all is kept beside the day's
        // subset.
        return new DayStatistics(
            day.Date,
            Total: dayRecords.Count,
            Outgoing: dayRecords.Count(r => r.Direction == CallDirection.Outgoing),
            Incoming: incoming,
            Missed: dayRecords.Count(r => r.Direction == CallDirection.Missed),
            TalkTime: talk,
            AverageCall: answered.Count > 0 ? TimeSpan.FromSeconds(talk.TotalSeconds / answered.Count) : TimeSpan.Zero,
            LongestCall: answered.Count > 0 ? TimeSpan.FromSeconds(answered.Max(r => r.DurationSeconds)) : TimeSpan.Zero,
            AnswerRatePercent: received > 0 ? (int)Math.Round(100.0 * incoming / received) : 100,
            BusiestHour: busiest?.Hour,
            Hours: hours,
            PreviousDayTotal: all.Count(r => r.StartedAt.Date == day.Date.AddDays(-1)));
    }
}
