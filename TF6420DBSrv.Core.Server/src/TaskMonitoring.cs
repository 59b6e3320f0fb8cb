using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TF6420DBSrv.Core.Server
{

    /// <summary>
    /// This class is there to monitor tasks as long as they are not finished - once they are finished 
    /// they will be removed from the dictionary and thus the finished Task will be lost.
    /// This, can also lead to a memory leak so we need to call Clear in certain occations
    /// at least when the TaskControl Counter reached to Max. (UINT32)
    /// </summary>
    public class TaskMonitoring : IDisposable
    {
        /// <summary>
        /// Delay and period in milliseconds of the collector.
        /// </summary>
        private const int TaskCollectingTime = 1000;    //1sec Time this collector gets data

        private Microsoft.Extensions.Logging.ILogger _logger;
        private readonly ConcurrentDictionary<int, Task> _TaskInfoDict = new();
        private Timer _timer;
        public TaskMonitoring(Microsoft.Extensions.Logging.ILogger logger)
        {
            this._logger = logger;
            // Callback fires one second after construction and then every second.
            _timer = new Timer(Callback, null, TaskCollectingTime, TaskCollectingTime);
        }
        void Callback(object state)
        {
            this._logger.LogTrace("Task Monitoring Collector called.");
            // Only tasks that RanToCompletion are dropped. Faulted and canceled tasks stay in the
            // dictionary. Removing while enumerating a ConcurrentDictionary is allowed.
            var waitingTasks = _TaskInfoDict.Where(item => item.Value.Status == TaskStatus.RanToCompletion);
            foreach (var task in waitingTasks)
            {
                this.Remove(task.Key);
            }
        }
        public Task Remove(int key)
        {
            Task removedTask = null;
            // While Enabled is false nothing is removed and null is returned. Enabled defaults to
            // false, so tracking starts only after it is set.
            if (this.Enabled == true)
            {
                if (this._TaskInfoDict.TryRemove(key, out removedTask))
                {
                    this._logger.LogTrace("Task Monitoring: Remove Task #{0} succeded - Status: {1}", removedTask.Id, removedTask.Status);
                }
                else
                {
                    this._logger.LogWarning("Task Monitoring: Remove Task #{0} failed", key);
                }
            }
            return removedTask;
        }
        public void Add(Task task)
        {
            if (this.Enabled == true)
            {
                // Keyed by Task.Id. Adding the same task twice fails and logs a warning.
                if (this._TaskInfoDict.TryAdd(task.Id, task))
                {
                    this._logger.LogTrace("Task Monitoring: Add Task #{0} succeded - Status: {1}", task.Id, task.Status);
                }
                else
                {
                    this._logger.LogWarning("Task Monitoring: Add Task #{0} failed - Status: {1}", task.Id, task.Status);
                }
            }
        }
        public bool Enabled { get; set; }
        /// <summary>
        /// Number of entries at the moment of enumeration. It may change right after.
        /// </summary>
        public int Count { get => this._TaskInfoDict.Select(item => item.Key).Count(); }
        public void Clear()
        {
            this._TaskInfoDict.Clear();
        }

        #region IDispose
        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Entries are dropped before the timer is disposed. A callback that is already
                    // running may still see an empty dictionary.
                    this.Clear();
                    this._timer?.Dispose();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            // Ändern Sie diesen Code nicht. Fügen Sie Bereinigungscode in der Methode "Dispose(Boolean disposing)" ein.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
