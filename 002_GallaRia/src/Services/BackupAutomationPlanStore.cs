/*
 * Stores backup automation plans as a JSON array in one file and guards every public read or write
 * with a machine-wide named mutex, so separate processes cannot interleave their read-modify-write
 * cycles. Load, Save and Delete each take the lease and then call the unlocked LoadUnsafe and
 * SaveUnsafe helpers, which rely on that lease being held.
 */
using System.IO;
using System.Text.Json;
using System.Threading;
using GallaRia.Models;

namespace GallaRia.Services;

/// <summary>
/// Persists backup automation plans in an independent local JSON file.
/// </summary>
public sealed class BackupAutomationPlanStore
{
    private const string StoreMutexName = @"Global\GallaRiaBackupAutomationStore";
    private readonly string _filePath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public BackupAutomationPlanStore(AppPaths paths)
    {
        _filePath = paths.BackupAutomationPlansFile;
    }

    public IReadOnlyList<BackupAutomationPlan> Load()
    {
        using var _ = AcquireStoreLease();
        return LoadUnsafe();
    }

    /// <summary>
    /// A missing file and malformed JSON both yield an empty list; an IOException does so only when
    /// tolerateErrors is true. Save and Delete pass false, so a read failure aborts them instead of
    /// writing back an empty list.
    /// </summary>
    private IReadOnlyList<BackupAutomationPlan> LoadUnsafe(bool tolerateErrors = true)
    {
        if (!File.Exists(_filePath))
            return Array.Empty<BackupAutomationPlan>();

        try
        {
            var json = File.ReadAllText(_filePath);
            var plans = JsonSerializer.Deserialize<List<BackupAutomationPlan>>(json, _jsonOptions)
                        ?? new List<BackupAutomationPlan>();

            // Disabled plans are reported as paused rather than active.
            foreach (var plan in plans.Where(plan => !plan.Enabled && plan.State == BackupAutomationState.Active))
                plan.State = BackupAutomationState.Paused;

            return plans;
        }
        catch (JsonException)
        {
            return Array.Empty<BackupAutomationPlan>();
        }
        catch (IOException) when (tolerateErrors)
        {
            return Array.Empty<BackupAutomationPlan>();
        }
    }

    public void Save(BackupAutomationPlan plan)
    {
        using var _ = AcquireStoreLease();
        // Upsert by case-insensitive Id: a stored plan "Daily" is replaced in place by a plan
        // "daily", keeping its position; an unknown id is appended.
        var plans = LoadUnsafe(false).ToList();

        var index = plans.FindIndex(candidate => candidate.Id.Equals(plan.Id, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            plans[index] = plan;
        else
            plans.Add(plan);

        SaveUnsafe(plans);
    }

    public void Delete(string id)
    {
        using var _ = AcquireStoreLease();
        var plans = LoadUnsafe(false).Where(plan => !plan.Id.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
        SaveUnsafe(plans);
    }

    private void SaveUnsafe(IReadOnlyList<BackupAutomationPlan> plans)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // Writing a sibling .tmp file and moving it over the target means the target is never left
        // half-written; the fixed temp name depends on the mutex to keep writers apart.
        var tempPath = _filePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(plans, _jsonOptions));
        File.Move(tempPath, _filePath, true);
    }

    private static IDisposable AcquireStoreLease()
    {
        var mutex = new Mutex(false, StoreMutexName);
        try
        {
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10)))
            {
                mutex.Dispose();
                throw new IOException("O cadastro de agendamentos está ocupado por outra execução.");
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous owner stopped unexpectedly; this caller now owns the mutex.
        }

        return new MutexLease(mutex);
    }

    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex _mutex;

        public MutexLease(Mutex mutex)
        {
            _mutex = mutex;
        }

        public void Dispose()
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; it is ignored so that the handle is still disposed.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _mutex.Dispose();
        }
    }
}
