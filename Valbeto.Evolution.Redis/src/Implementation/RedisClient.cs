/*
 * Wraps one StackExchange.Redis connection that serves both a pub/sub message bus and a tagged
 * byte-array cache. ConnectAsync tears down any earlier connection, opens a new one, subscribes
 * the controller to a single channel and then flushes the database, so every connect starts with
 * an empty cache. Put records tag membership in one set per tag plus a master set of tag names,
 * and records keys with an explicit expiry in a separate set that Get consults before sliding the
 * default 30-minute expiry. IsBusy throttles Put and Get while too many commands are outstanding,
 * and PerformMaintenance prunes the bookkeeping sets.
 */
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using Valbeto.Evolution.Extensibility.Api.Version1;
using Valbeto.Evolution.Extensibility.Sockets.Version2;
using Valbeto.Evolution.Extensibility.Version1;
using Valbeto.Evolution.Redis.Service;

namespace Valbeto.Evolution.Redis.Implementation
{
  public class RedisClient : IRedisClient
  {
    #region Constants
    /// <summary>
    /// Applied when Put gets no expiry, and reapplied on each Get hit for such keys, which gives
    /// them a sliding 30-minute lifetime.
    /// </summary>
    private static readonly TimeSpan DEFAULT_EXPIRATION = new TimeSpan(0, 30, 0);
    /// <summary>
    /// Set of cache keys stored with an explicit expiry; membership stops ExtendExpiration from
    /// resetting their TTL.
    /// </summary>
    private const string EXPLICIT_EXPIRATION_KEYS = "r:redis-explicit-expiration";
    /// <summary>
    /// Set of every tag name used by Put, which PruneTagKeys walks.
    /// </summary>
    private const string TAGS = "r:redis-tags";
    private const string TEMP_KEY_PREFIX = "r:";
    /// <summary>
    /// Reset seeds this into both bookkeeping sets; maintenance treats a set without it as invalid
    /// and calls Reset.
    /// </summary>
    private const string SET_PLACEHOLDER = "r:redis-placeholder";
    /// <summary>
    /// Pub/sub channel used both for publishing and for receiving bus messages.
    /// </summary>
    private const string MESSAGE_NAME = "r:message";
    /// <summary>
    /// IsBusy rereads the outstanding-command count every 2 seconds normally, or after 10 ms when
    /// the last read was unavailable or over the limit.
    /// </summary>
    private static readonly long OUTSTANDING_OPERATIONS_CHECK_INTERVAL_MILLISECONDS = 2000;
    private static readonly long OUTSTANDING_OPERATIONS_CHECK_INTERVAL_AFTER_FAILURE_MILLISECONDS = 10;
    private const int ITERATION_PAGE_SIZE = 250;
    private const int DELETE_PAGE_SIZE = 50;
    private const int MAX_PENDING_ITEMS = 50;
    #endregion Constants

    private readonly IRedisConfiguration _redisConfiguration;
    private ConnectionMultiplexer _connection = null;
    private ISubscriber _subscriber = null;
    private IDatabase _database = null;
    /// <summary>
    /// Tick time after which IsBusy may refresh the cached outstanding count.
    /// </summary>
    private long _nextCountCheck;
    /// <summary>
    /// Count from the last refresh; IsBusy reports busy while it exceeds MAX_PENDING_ITEMS.
    /// </summary>
    private long _outstandingDatabaseOperations = 0;
    private IMessageBusController _messageBusController = null;

    public RedisClient(IRedisConfiguration redisConfiguration)
    {
      _redisConfiguration = redisConfiguration;
    }

    public async Task ConnectAsync(IMessageBusController messageBusController, CancellationToken cancellationToken = default(CancellationToken))
    {
      // Releases any earlier connection first; Dispose also clears the controller, so the new one
      // is assigned only after it.
      Dispose();

      _messageBusController = messageBusController;

      _messageBusController?.Connecting();

      if (!HostingEnvironment.IsHosted)
      {
        // Sets the library's preventthreadtheft flag only when the process is not hosted by
        // ASP.NET.
        ConnectionMultiplexer.SetFeatureFlag("preventthreadtheft", true);
      }

      // The connection string sets abortConnect=false, so this returns an unconnected multiplexer
      // instead of throwing, hence the IsConnected checks below.
      _connection = await ConnectionMultiplexer.ConnectAsync(_redisConfiguration.ToConnectionString()).ConfigureAwait(continueOnCapturedContext: false);

      // Cancellation is observed only after the connect finishes, before any handlers or
      // subscriptions are attached.
      cancellationToken.ThrowIfCancellationRequested();

      if (_connection?.IsConnected == true)
      {
        _messageBusController?.Connected();
      }
      else
      {
        _messageBusController?.Faulted(null);
      }

      _connection.ConnectionFailed += _connection_ConnectionFailed;
      _connection.ConnectionRestored += _connection_ConnectionRestored;

      _subscriber = _connection.GetSubscriber();

      // _database stays null while unconnected, which makes the cache methods return early until
      // ConnectionRestored supplies one.
      if (_connection?.IsConnected == true)
      {
        _database = _connection.GetDatabase();
      }

      _subscriber?.Subscribe(MESSAGE_NAME, (channel, value) =>
      {
        _messageBusController?.Received(value.ToString());
      });

      // Flushes the server database and reseeds the placeholders, so cached data does not survive
      // a reconnect.
      Reset();
    }

    public void Dispose()
    {
      // A second Dispose finds everything null and has no further effect.
      _subscriber?.UnsubscribeAll();

      if (_connection != null)
      {
        var wasConnected = _connection.IsConnected;
        if (wasConnected)
        {
          _messageBusController?.Disconnecting();
        }

        _connection.ConnectionFailed -= _connection_ConnectionFailed;
        _connection.ConnectionRestored -= _connection_ConnectionRestored;
        _connection?.Close(true);
        _connection?.Dispose();
        _connection = null;

        if (wasConnected)
        {
          _messageBusController?.Disconnected();
        }

        _messageBusController = null;
      }

      _database = null;
      _subscriber = null;
    }

    public string Identity
    {
      get { return $"Redis Server {_redisConfiguration?.Host}:{_redisConfiguration?.Port}"; }
    }

    public async Task PublishAsync(string data, CancellationToken cancellationToken = default(CancellationToken))
    {
      // Throws rather than queueing when either the multiplexer or the subscriber reports
      // disconnected.
      if ((_connection?.IsConnected ?? false) && (_subscriber?.IsConnected() ?? false))
      {
        await (_subscriber?.PublishAsync(MESSAGE_NAME, data)).ConfigureAwait(false);
      }
      else
      {
        throw new InvalidOperationException("Cannot publish message to disconnected redis server");
      }
    }

    private void _connection_ConnectionFailed(object sender, ConnectionFailedEventArgs e)
    {
      // Dropping the database reference makes Put, Get and the other cache calls return
      // immediately while the link is down.
      _database = null;
      _messageBusController?.Faulted(e.Exception);
    }

    private void _connection_ConnectionRestored(object sender, ConnectionFailedEventArgs e)
    {
      _database = _connection.GetDatabase();
      _messageBusController?.Connected();
    }

    private void Reset()
    {
      try
      {
        // DeleteAll failures are ignored so the placeholders below are still attempted.
        DeleteAll();
      }
      catch
      {
      }
      // The placeholders keep both sets present even when they track nothing; see
      // PerformMaintenance.
      _database?.SetAdd(EXPLICIT_EXPIRATION_KEYS, SET_PLACEHOLDER);
      _database?.SetAdd(TAGS, SET_PLACEHOLDER);
    }

    public void Put(string key, byte[] value, string[] tags, TimeSpan? expiresAfter)
    {
      IDatabase database = _database;

      // The write is silently dropped when the key is null, the client is unconnected, or IsBusy
      // reports busy.
      if (key == null || database == null || IsBusy()) return;

      database.StringSet(key, value, expiresAfter ?? DEFAULT_EXPIRATION, false);

      if (tags != null && tags.Length > 0)
      {
        // Records the tag names in the master set so maintenance can find every tag set;
        // fire-and-forget, so failures go unreported.
        database.SetAdd(TAGS, tags.Select(t => (RedisValue)t)?.ToArray(), CommandFlags.FireAndForget);

        foreach (string tag in tags)
        {
          // Each tag is its own set of the keys tagged with it, which DeleteByTags reads.
          database.SetAdd(tag, key, CommandFlags.FireAndForget);
        }
      }

      if (expiresAfter != null)
      {
        database.SetAdd(EXPLICIT_EXPIRATION_KEYS, key, CommandFlags.FireAndForget);
      }
      else
      {
        // A key rewritten without an expiry leaves the explicit set, so Get slides its lifetime
        // again.
        database.SetRemove(EXPLICIT_EXPIRATION_KEYS, key, CommandFlags.FireAndForget);
      }
    }
    public byte[] Get(string key)
    {
      IDatabase database = _database;

      // A busy or unconnected client reports a miss.
      if (key == null || database == null || IsBusy()) return null;

      var value = (byte[])database.StringGet(key);

      if (value != null)
      {
        // Only hits extend the lifetime; for example a default-expiry key read at minute 20 gets a
        // fresh 30 minutes.
        ExtendExpiration(key);
      }

      return value;
    }

    public void Delete(string key)
    {
      IDatabase database = _database;

      // Unlike Put and Get this ignores IsBusy; the key stays listed in its tag sets until
      // maintenance prunes it.
      if (key == null || database == null) return;

      database.KeyDelete(key);
    }

    public void DeleteByTags(string[] tags)
    {
      IDatabase database = _database;

      if (tags == null || tags.Length == 0 || database == null) return;

      // A fresh scratch key per call keeps concurrent callers from sharing intermediate results.
      var tempKey = TEMP_KEY_PREFIX + "temp-" + Guid.NewGuid().ToString("N");

      long countToDelete;
      bool renameFailed = false;
      try
      {
        if (tags.Length > 1)
        {
          // intersect sets to remove entries referenced by more than one tag
          var intersectingSetNames = tags.Select(t => (RedisKey)t).ToArray();
          // Holds only keys tagged with every given tag; only those keys then leave the tag sets.
          countToDelete = database.SetCombineAndStore(SetOperation.Intersect, tempKey, intersectingSetNames);

          // remove the intersecting keys from the sets that supported the intersection
          foreach (var setName in intersectingSetNames)
          {
            // Each tag set is overwritten with itself minus the intersection; for example
            // A={k1,k2} and B={k2,k3} give temp {k2} and leave A={k1}, B={k3}.
            database.SetCombineAndStore(SetOperation.Difference, setName, setName, tempKey);
          }
        }
        else
        {
          // no need to intersect sets, just rename
          // this way the items in the tag don't have to be copied to another
          // key first

          try
          {
            // Renaming moves the whole tag set to the temp key in one step, so the tag no longer
            // exists afterwards.
            if (database.KeyRename(tags[0], tempKey))
            {
              // Only its being nonzero matters: the temp set has members to scan.
              countToDelete = 1;
            }
            else
            {
              countToDelete = 0; // key didn't exist, don't need to delete anything
            }
          }
          catch
          {
            // can happen if another process had already renamed the key
            countToDelete = 0;
            renameFailed = true;
          }
        }

        if (countToDelete > 0)
        {
          List<RedisKey> currentPage = new List<RedisKey>();

          // get the resultant values after the intersection or rename
          foreach (string valueToDelete in database
            .SetScan(tempKey, pageSize: ITERATION_PAGE_SIZE)
            .Select(r => (string)r))
          {
            currentPage.Add(valueToDelete);

            // A page is flushed once it exceeds DELETE_PAGE_SIZE, so each full batch deletes 51
            // keys.
            if (currentPage.Count > DELETE_PAGE_SIZE)
            {
              database.KeyDelete(currentPage.ToArray());
              currentPage.Clear();
            }
          }

          if (currentPage.Count > 0)
          {
            // Deletes the remainder smaller than a full batch.
            database.KeyDelete(currentPage.ToArray());
          }
        }
      }
      finally
      {
        // if the rename failed, don't delete the temp key
        if (!renameFailed)
        {
          // Runs even when the intersection or scan throws, so the scratch set is removed in those
          // cases too.
          database.KeyDelete(tempKey);
        }
      }
    }

    public void DeleteAll()
    {
      // Flushes each known endpoint that is currently connected; FlushDatabase needs
      // allowAdmin=true, which the connection string sets.
      var endpoints = _connection?.GetEndPoints(false);

      if (endpoints != null)
      {
        foreach (var ep in endpoints)
        {
          if (_connection?.GetServer(ep)?.IsConnected == true)
          {
            _connection?.GetServer(ep)?.FlushDatabase();
          }
        }
      }
    }

    private void ExtendExpiration(string key)
    {
      IDatabase database = _database;

      if (key == null || database == null || IsBusy()) return;

      // Keys with an explicit expiry keep their own TTL; only default-expiry keys slide.
      if (!database.SetContains(EXPLICIT_EXPIRATION_KEYS, key))
      {
        database.KeyExpire(key, DEFAULT_EXPIRATION, CommandFlags.FireAndForget);
      }
    }

    private bool IsBusy()
    {
      var nowTicks = DateTime.Now.Ticks;
      // The counters are sampled at most once per interval; calls in between reuse the last stored
      // count.
      if (nowTicks > _nextCountCheck)
      {
        Interlocked.Exchange(ref _nextCountCheck, nowTicks + (OUTSTANDING_OPERATIONS_CHECK_INTERVAL_MILLISECONDS * TimeSpan.TicksPerMillisecond));

        var counters = _connection?.GetCounters()?.Interactive;
        if (counters == null)
        {
          // Unavailable counters count as busy and schedule a retry in 10 ms.
          Interlocked.Exchange(ref _nextCountCheck, nowTicks + (OUTSTANDING_OPERATIONS_CHECK_INTERVAL_AFTER_FAILURE_MILLISECONDS * TimeSpan.TicksPerMillisecond));

          return true;
        }

        Interlocked.Exchange(ref _outstandingDatabaseOperations, counters.TotalOutstanding);

        // if too many things are pending don't do more... it will just make things take longer.
        if (_outstandingDatabaseOperations > MAX_PENDING_ITEMS)
        {
          // Over the limit the next sample comes after 10 ms instead of 2 s; for example 60
          // outstanding returns true and rechecks shortly.
          Interlocked.Exchange(ref _nextCountCheck, nowTicks + (OUTSTANDING_OPERATIONS_CHECK_INTERVAL_AFTER_FAILURE_MILLISECONDS * TimeSpan.TicksPerMillisecond));

          return true;
        }
      }

      // Between samples the stored count decides.
      return _outstandingDatabaseOperations > MAX_PENDING_ITEMS;
    }

    public bool PerformMaintenance()
    {
      // Each prune returns false when its placeholder is missing; the || skips the second prune if
      // the first fails, and either failure flushes and reseeds through Reset.
      if (!PruneTagKeys() || !PruneExplicitExpirationKeys())
      {
        Reset();

        return false;
      }

      return true;
    }

    private bool PruneTagKeys()
    {
      IDatabase database = _database;
      // An unconnected client counts as success so no Reset is triggered.
      if (database == null) return true;
      var deleteTagsStillExisted = false;

      // iterate over the tags
      foreach (string tag in database
        .SetScan(TAGS, pageSize: ITERATION_PAGE_SIZE)
        .Select(r => (string)r))
      {
        // The placeholder is not a tag; finding it is what makes this method return true.
        if (tag == SET_PLACEHOLDER)
        {
          deleteTagsStillExisted = true;
        }
        else
        {
          // iterate over the keys in the tag
          foreach (string tagKeys in database
            .SetScan(tag, pageSize: ITERATION_PAGE_SIZE)
            .Select(r => (string)r))
          {
            // if the key doesn't exist
            if (!database.KeyExists(tagKeys))
            {
              // remove it from the tag
              database.SetRemove(tag, tagKeys);
            }
          }

          // if the tag is orphaned or empty, delete it
          if (database.SetLength(tag) == 0)
          {
            // Redis already drops an empty set, so the delete matters little; the name is also
            // removed from the master set.
            database.KeyDelete(tag);
            database.SetRemove(TAGS, tag);
          }
        }
      }

      return deleteTagsStillExisted;
    }

    private bool PruneExplicitExpirationKeys()
    {
      IDatabase database = _database;
      if (database == null) return true;
      var deleteExplicitExpirationsStillExisted = false;

      foreach (string explicitExpiration in database
        .SetScan(EXPLICIT_EXPIRATION_KEYS, pageSize: ITERATION_PAGE_SIZE)
        .Select(r => (string)r))
      {
        if (explicitExpiration == SET_PLACEHOLDER)
        {
          deleteExplicitExpirationsStillExisted = true;
        }
        else if (!database.KeyExists(explicitExpiration))
        {
          // Drops entries whose cache key has expired or been deleted.
          database.SetRemove(EXPLICIT_EXPIRATION_KEYS, explicitExpiration);
        }
      }

      return deleteExplicitExpirationsStillExisted;
    }
  }
}
