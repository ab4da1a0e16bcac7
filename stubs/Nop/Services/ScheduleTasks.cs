// Stand-in for nopCommerce (Nop.Services.ScheduleTasks): task rows, the runner and the host's periodic check.
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Logging;

namespace Nop.Services.ScheduleTasks;

public interface IScheduleTask
{
    Task ExecuteAsync();
}

public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);
    Task<ScheduleTask> GetTaskByTypeAsync(string type);
    /// <summary>Enabled tasks, or all with showHidden.</summary>
    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
    Task InsertTaskAsync(ScheduleTask task);
    Task UpdateTaskAsync(ScheduleTask task);
    Task DeleteTaskAsync(ScheduleTask task);
}

public interface IScheduleTaskRunner
{
    /// <summary>Runs the task's class (resolved from its Type name) in a new DI scope and records the run on the row.</summary>
    Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false);
}

public class ScheduleTaskService(IRepository<ScheduleTask> tasks) : IScheduleTaskService
{
    public Task<ScheduleTask> GetTaskByIdAsync(int taskId) => tasks.GetByIdAsync(taskId);

    public Task<ScheduleTask> GetTaskByTypeAsync(string type) => Task.FromResult(string.IsNullOrWhiteSpace(type) ? null
        : tasks.Table.FirstOrDefault(t => string.Equals(t.Type, type.Trim(), StringComparison.OrdinalIgnoreCase)));

    public Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        tasks.Table.Where(t => showHidden || t.Enabled).OrderByDescending(t => t.Seconds).ToListResult();

    public Task InsertTaskAsync(ScheduleTask task) => tasks.InsertAsync(task);
    public Task UpdateTaskAsync(ScheduleTask task) => tasks.UpdateAsync(task);
    public Task DeleteTaskAsync(ScheduleTask task) => tasks.DeleteAsync(task);
}

public class ScheduleTaskRunner(IServiceScopeFactory scopeFactory) : IScheduleTaskRunner
{
    private static readonly ConcurrentDictionary<int, bool> _running = new();

    private static Type FindType(string name) => Type.GetType(name ?? string.Empty, false)
        ?? AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);

    /// <summary>
    /// This runner has no ensureRunOncePerPeriod option; nopCommerce's runner can skip a task that
    /// was started within its Seconds.
    /// </summary>
    public async Task ExecuteAsync(ScheduleTask scheduleTask, bool forceRun = false, bool throwException = false)
    {
        // Overlap is blocked only inside this process, keyed by task Id; nopCommerce instead takes
        // a timed lock on the task's Type through its locker.
        if (!scheduleTask.Enabled && !forceRun || !_running.TryAdd(scheduleTask.Id, true))
            return;

        using var scope = scopeFactory.CreateScope();
        NopEngine.SetAmbientScope(scope.ServiceProvider);
        var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        try
        {
            await RecordAsync(taskService, scheduleTask, task => task.LastStartUtc = DateTime.UtcNow);
            var type = FindType(scheduleTask.Type) ?? throw new Core.NopException($"Schedule task ({scheduleTask.Type}) cannot be instantiated");
            var instance = (IScheduleTask)ActivatorUtilities.CreateInstance(scope.ServiceProvider, type);
            await instance.ExecuteAsync();
            await RecordAsync(taskService, scheduleTask, task => task.LastEndUtc = task.LastSuccessUtc = DateTime.UtcNow);
        }
        catch (Exception exception)
        {
            await RecordAsync(taskService, scheduleTask, task =>
            {
                task.LastEndUtc = DateTime.UtcNow;
                task.Enabled = task.Enabled && !task.StopOnError;
            });
            // The text is fixed English here; nopCommerce builds this message from the
            // ScheduleTasks.Error locale resource, adding the task type and store name.
            await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{scheduleTask.Name}' schedule task. {exception.Message}", exception);
            if (throwException)
                throw;
        }
        finally
        {
            NopEngine.SetAmbientScope(null);
            _running.TryRemove(scheduleTask.Id, out _);
        }
    }

    private static async Task RecordAsync(IScheduleTaskService taskService, ScheduleTask scheduleTask, Action<ScheduleTask> change)
    {
        change(scheduleTask);
        if (await taskService.GetTaskByIdAsync(scheduleTask.Id) is { } stored)
        {
            change(stored);
            await taskService.UpdateTaskAsync(stored);
        }
    }
}

/// <summary>Checks the enabled task rows every few seconds and runs those whose period has passed since their last start (or the host's start).</summary>
public class ScheduleTaskHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeSpan _checkInterval;

    public ScheduleTaskHostedService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
    {
        _scopeFactory = scopeFactory;
        _checkInterval = TimeSpan.FromSeconds(configuration.GetValue("ScheduleTasks:CheckSeconds", 5));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var startedUtc = DateTime.UtcNow;
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(_checkInterval, stoppingToken).ContinueWith(_ => { }, CancellationToken.None);
            if (stoppingToken.IsCancellationRequested)
                break;
            using var scope = _scopeFactory.CreateScope();
            var runner = scope.ServiceProvider.GetRequiredService<IScheduleTaskRunner>();
            foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
            {
                if ((task.LastStartUtc ?? startedUtc).AddSeconds(task.Seconds) <= DateTime.UtcNow)
                    _ = Task.Run(() => runner.ExecuteAsync(task), CancellationToken.None);
            }
        }
    }
}
