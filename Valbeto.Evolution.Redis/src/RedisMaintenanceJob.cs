/*
 * Recurring service-context job that calls PerformMaintenance every 10 minutes by default, pruning
 * the client's tag and explicit-expiry bookkeeping sets. The boolean result, which reports whether
 * the sets were valid or a reset happened instead, is discarded.
 */
using System;
using Valbeto.Evolution.Extensibility.Jobs.Version1;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis
{
  public class RedisMaintenanceJob : IRecurringEvolutionJobPlugin
  {
    private readonly IRedisClient _redisClient;
    private readonly Guid _jobTypeId = new Guid("5fd37626-b6e6-4cd7-8ca3-00d9552c8ad7");

    #region Ctor

    public RedisMaintenanceJob()
      : this(
        RedisServiceLocator.Services.Get<IRedisClient>()
        )
    {
    }

    public RedisMaintenanceJob(IRedisClient redisClient)
    {
      _redisClient = redisClient;
    }

    #endregion Ctor

    #region IPlugin

    public string Name
    {
      get { return "Redis Distributed Cache Maintenance"; }
    }

    public string Description
    {
      get { return "Performs maintenance on the Redis-hosted distributed cache."; }
    }

    public void Initialize()
    {
    }

    #endregion IPlugin

    #region IEvolutionJobPlugin
    public Guid JobTypeId
    {
      get { return _jobTypeId; }
    }

    public JobSchedule DefaultSchedule
    {
      get { return JobSchedule.EveryMinutes(10); }
    }

    public JobContext SupportedContext
    {
      get { return JobContext.Service; }
    }

    public void Execute(JobData jobData)
    {
      // A false result here means the placeholders were missing and the whole cache was flushed.
      _redisClient?.PerformMaintenance();
    }
    #endregion IEvolutionJobPlugin
  }
}
