/*
 * Keeps a newest-first list of call records in memory and mirrors it to a JSON file after every
 * change. The constructor loads the file once. Add, Update, Remove and Clear each change the list
 * under one lock, write the whole list back, then raise Changed outside the lock. Readers get
 * copies through Records, which ExportCsv also uses to build a semicolon-separated report.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlterPhone.Core.History;

public sealed class CallRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public Guid AccountId { get; set; }
    public string AccountTitle { get; set; } = "";
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public CallDirection Direction { get; set; }
    public int DurationSeconds { get; set; }
    public bool Answered { get; set; }
    public string EndReason { get; set; } = "";
    public string Codec { get; set; } = "";
    /// <summary>Путь к файлу записи.</summary>
    public string RecordingPath { get; set; } = "";
    /// <summary>Куда сохранена запись — для показа в истории.</summary>
    public string RecordingLocation { get; set; } = "";
    public RecordingStatus RecordingStatus { get; set; }
}

public sealed class CallHistory
{
    public const int MaxRecords = 2000;

    private readonly object _sync = new();
    private readonly string _file;
    private List<CallRecord> _records = [];

    public CallHistory(string? file = null)
    {
        _file = file ?? Path.Combine(AppPaths.DataDir, "history.json");
        // A missing file, unreadable JSON or a null result all leave an empty history rather than
        // failing construction.
        try { if (File.Exists(_file)) _records = JsonSerializer.Deserialize<List<CallRecord>>(File.ReadAllText(_file), JsonOptions) ?? []; }
        catch { _records = []; }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads change
    /// the history.
    /// </summary>
    public IReadOnlyList<CallRecord> Records { get { lock (_sync) return _records.ToList(); } }

    public event Action? Changed;

    public void Add(CallRecord record)
    {
        lock (_sync)
        {
            _records.Insert(0, record);
            // Drops the oldest entries from the end: with 2000 stored, adding one gives 2001, and
            // the entry at index 2000 is removed.
            if (_records.Count > MaxRecords) _records.RemoveRange(MaxRecords, _records.Count - MaxRecords);
            Save();
        }
        Changed?.Invoke();
    }

    public void Update(string id, Action<CallRecord> change)
    {
        lock (_sync)
        {
            var r = _records.FirstOrDefault(x => x.Id == id);
            // For an unknown id nothing changes, nothing is saved and Changed is not raised.
            if (r == null) return;
            change(r);
            Save();
        }
        Changed?.Invoke();
    }

    public void Remove(string id)
    {
        lock (_sync) { _records.RemoveAll(r => r.Id == id); Save(); }
        Changed?.Invoke();
    }

    public void Clear()
    {
        lock (_sync) { _records.Clear(); Save(); }
        Changed?.Invoke();
    }

    public string ExportCsv()
    {
        var sb = new StringBuilder();
        sb.AppendLine("Дата;Время;Аккаунт;Направление;Номер;Имя;Длительность (с);Отвечен;Причина;Кодек;Запись");
        foreach (var r in Records)
            sb.AppendLine(string.Join(';', new[] {
                r.StartedAt.ToString("dd.MM.yyyy"),
                r.StartedAt.ToString("HH:mm:ss"),
                r.AccountTitle,
                r.Direction switch { CallDirection.Outgoing => "Исходящий", CallDirection.Incoming => "Входящий", _ => "Пропущенный" },
                r.Number, r.Name, r.DurationSeconds.ToString(), r.Answered ? "да" : "нет",
                r.EndReason, r.Codec, r.RecordingLocation.Length > 0 ? r.RecordingLocation : r.RecordingPath }
                .Select(v => v.Contains(';') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
        return sb.ToString();
    }

    private void Save()
    {
        try
        {
            // Writing a side file and moving it over the target replaces the history file in one
            // step instead of rewriting it in place. Errors are swallowed, so the in-memory list
            // stays current even when the disk write fails.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_records, JsonOptions));
            File.Move(tmp, _file, true);
        }
        catch
        {
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
