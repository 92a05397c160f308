/*
 * Keeps recordings waiting to be sent in a list mirrored to a JSON file, and sends them one at a
 * time from a background loop that the constructor starts. Enqueue and RetryNow change the list
 * under _sync, save it and release _signal to wake the loop. The loop takes the earliest due job
 * and builds an uploader from the current settings on every attempt. It removes the job on success
 * and pushes NextAttemptAt back along Backoff on failure. Each outcome is reported through
 * StatusChanged, raised after the lock is released, and jobs still in the file at shutdown are
 * loaded by the next instance.
 */
using AlterPhone.Core.History;
using AlterPhone.Core.Models;

namespace AlterPhone.Core.Recording;

/// <summary>Задача отправки одной записи. Сериализуется в upload-queue.json.</summary>
public sealed class UploadJob
{
    public string LocalPath { get; set; } = "";
    /// <summary>
    /// Filled by Enqueue or by deserialization of the saved queue.
    /// </summary>
    public RecordingMeta Meta { get; set; } = null!;
    public int Attempts { get; set; }
    /// <summary>
    /// A new job is due at once, so the worker can pick it up on its next pass.
    /// </summary>
    public DateTime NextAttemptAt { get; set; } = DateTime.Now;
    public string LastError { get; set; } = "";
}

/// <summary>
/// Очередь отправки записей с повторами и экспоненциальной выдержкой. Очередь сохраняется на диск, поэтому записи
/// не теряются даже при закрытии программы. Для каждого звонка сообщает StatusChanged (Queued/Uploading/Uploaded/Failed) —
/// журнал звонков подписывается на это событие, чтобы обновлять состояние записи.
/// </summary>
public sealed class UploadQueue : IDisposable
{
    private readonly object _sync = new();
    private readonly List<UploadJob> _jobs;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Called before each attempt, so changed settings take effect without recreating the queue.
    /// </summary>
    private Func<UploadSettings> _settings;
    private readonly string _file;

    /// <summary>(Идентификатор звонка, новое состояние, текст ошибки/назначения).</summary>
    public event Action<string, RecordingStatus, string>? StatusChanged;

    /// <summary>Задержки повторов: 30 с, 1, 2, 5, 10, 30 мин, далее час.</summary>
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)
    };

    public UploadQueue(Func<UploadSettings> settings, string? file = null)
    {
        _settings = settings;
        _file = file ?? Path.Combine(AppPaths.DataDir, "upload-queue.json");
        // Loaded before the worker starts, so the worker never reads a list that is about to be
        // replaced.
        _jobs = Load();
        _ = Task.Run(WorkerAsync);
    }

    /// <summary>Добавляет запись в очередь и будит отправщик.</summary>
    public void Enqueue(string localPath, RecordingMeta meta)
    {
        lock (_sync)
        {
            _jobs.Add(new UploadJob { LocalPath = localPath, Meta = meta });
            Save();
        }
        // Raised outside the lock, so handlers run without holding _sync.
        StatusChanged?.Invoke(meta.CallId, RecordingStatus.Queued, "");
        _signal.Release();
    }

    /// <summary>Число записей, ожидающих отправки.</summary>
    public int Pending
    {
        get { lock (_sync) return _jobs.Count; }
    }

    /// <summary>Сбрасывает выдержку у всех задач и сразу будит отправщик — для кнопки «Повторить всё».</summary>
    public void RetryNow()
    {
        lock (_sync)
        {
            foreach (var job in _jobs) job.NextAttemptAt = DateTime.Now;
            Save();
        }
        _signal.Release();
    }

    private async Task WorkerAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            UploadJob? job;
            lock (_sync)
            {
                // Jobs still in backoff are skipped, and among due jobs the one due earliest goes
                // first.
                job = _jobs.Where(j => j.NextAttemptAt <= DateTime.Now).OrderBy(j => j.NextAttemptAt).FirstOrDefault();
            }

            if (job == null)
            {
                try
                {
                    // Sleeps until Enqueue, RetryNow or Dispose releases the semaphore, or for at
                    // most 15 s, so a job whose backoff ends in the meantime is still noticed.
                    await _signal.WaitAsync(TimeSpan.FromSeconds(15), _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }

            var settings = _settings();
            var uploader = UploaderFactory.Create(settings);
            if (uploader == null)
            {
                // Without a configured server the job stays queued and is tried again a minute
                // later; Attempts is not incremented, so the backoff does not grow.
                lock (_sync) { job.NextAttemptAt = DateTime.Now.AddMinutes(1); job.LastError = "Сервер для записей не настроен"; }
                StatusChanged?.Invoke(job.Meta.CallId, RecordingStatus.Failed, job.LastError);
                continue;
            }
            if (!File.Exists(job.LocalPath))
            {
                // A job whose file is gone cannot succeed, so it is dropped from the queue for
                // good.
                lock (_sync) { _jobs.Remove(job); Save(); }
                StatusChanged?.Invoke(job.Meta.CallId, RecordingStatus.Failed, "Файл записи не найден");
                continue;
            }

            StatusChanged?.Invoke(job.Meta.CallId, RecordingStatus.Uploading, "");
            try
            {
                var remote = await uploader.UploadAsync(job.LocalPath, job.Meta, _cts.Token);
                lock (_sync) { _jobs.Remove(job); Save(); }
                if (settings.DeleteLocalAfterUpload)
                {
                    // A failed delete is ignored; the upload still counts as done.
                    try { File.Delete(job.LocalPath); } catch { }
                }
                StatusChanged?.Invoke(job.Meta.CallId, RecordingStatus.Uploaded, remote);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Cancelled by Dispose: the job stays in the list and in the saved file, so it is
                // sent again after the next start.
                break;
            }
            catch (Exception ex)
            {
                lock (_sync)
                {
                    job.Attempts++;
                    job.LastError = ex.Message;
                    // The attempt count picks the delay, capped at the last entry: the first
                    // failure waits 30 s (index 0), the fourth waits 5 min (index 3), and the
                    // seventh and every later one wait 1 h.
                    job.NextAttemptAt = DateTime.Now + Backoff[Math.Min(job.Attempts - 1, Backoff.Length - 1)];
                    Save();
                }
                StatusChanged?.Invoke(job.Meta.CallId, RecordingStatus.Failed, ex.Message);
            }
        }
    }

    private List<UploadJob> Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, gives an empty queue.
            if (File.Exists(_file)) return System.Text.Json.JsonSerializer.Deserialize<List<UploadJob>>(File.ReadAllText(_file)) ?? new();
        }
        catch { }
        return new();
    }

    private void Save()
    {
        // Write errors are ignored; the in-memory list stays in use until the next Save.
        try { File.WriteAllText(_file, System.Text.Json.JsonSerializer.Serialize(_jobs)); } catch { }
    }

    public void Dispose()
    {
        // Cancels the token, which ends a pending wait or upload and stops the loop.
        _cts.Cancel();
        _signal.Release();
    }
}
