namespace BelbeRia.Services;

public interface IServiceBackgroundJob
{
}

/// <summary>
/// Background job service; registered for Hangfire jobs, it holds none yet.
/// </summary>
public class ServiceBackgroundJob : IServiceBackgroundJob
{
}
