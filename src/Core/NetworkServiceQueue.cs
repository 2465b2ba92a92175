/*
 * Runs queued requests one at a time on a single background thread. EnqueueRequest gives each
 * request a rising id, starting at 1000, and queues it. ProcessLoop waits on the request queue and
 * processes one item per pass until stop is set. HandleJob, registered on the request queue,
 * passes each request to the work handler. It hands the result to the response handler, or queues
 * it when none is set. A manual-reset event records whether queued work remains, so callers can
 * block in WaitForAllDone.
 */
using System.Threading;
using Calendar;
using Messages;

namespace Core
{
  public class NetworkServiceQueue
  {
    public delegate Response WorkHandler(int workQueueId, RequestBase request);

    public delegate void ResponseHandler(int workQueueId, Response response);

    private WorkHandler _appJHFunc;
    private ResponseHandler _appJRHFunc;
    protected Thread processThread;
    protected bool stop;
    /// <summary>
    /// Starts signaled, so WaitForAllDone returns at once before anything is queued; EnqueueRequest
    /// resets it and HandleJob sets it again once the request queue is empty.
    /// </summary>
    protected ManualResetEvent _mrevIsAllDone = new ManualResetEvent(true);
    protected int iWorkQueueId = 1000;
    private WorkQueue<RequestBase> _pqRequests = new WorkQueue<RequestBase>();
    private WorkQueue<Response> _pqResponses = new WorkQueue<Response>();

    private void Initialize()
    {
      _pqRequests.AddHandler(HandleJob);
      _pqRequests.AddHandler(HandleNotification);
      processThread = new Thread(ProcessLoop);
      processThread.IsBackground = true;
      processThread.Start();
    }

    public NetworkServiceQueue()
    {
      Initialize();
    }

    public NetworkServiceQueue(WorkHandler workHandler, ResponseHandler responseHandler)
    {
      Initialize();
      SetWorkHandler(workHandler);
      SetResponseHandler(responseHandler);
    }

    public void SetWorkHandler(WorkHandler workHandler)
    {
      _appJHFunc = workHandler;
    }

    public void SetResponseHandler(ResponseHandler responseHandler)
    {
      _appJRHFunc = responseHandler;
    }

    private int NextWorkQueueId()
    {
      int id;
      // Monitor locks are reentrant, so EnqueueRequest can call this while it already holds the
      // same lock.
      lock (_pqRequests)
        id = iWorkQueueId++;
      return id;
    }

    public int EnqueueRequest(RequestBase request)
    {
      int num;
      lock (_pqRequests)
      {
        _mrevIsAllDone.Reset();
        num = NextWorkQueueId();
        // The id is written into the request so the handlers and the response can refer to it, and
        // the same value is returned to the caller.
        request.SetWorkQueueId(num);
      }
      _pqRequests.Enqueue(request);
      return num;
    }

    public Response ExecuteRequest(RequestBase request)
    {
      // Blocks the calling thread until the request reports done; the response is read from the
      // request itself, so the returned id is not needed.
      EnqueueRequest(request);
      request.WaitDone();
      return request.GetResponse();
    }

    protected void ProcessLoop()
    {
      do
      {
        // stop is checked only after each pass, so StopWorker takes effect at most one wait later,
        // and a job being processed on this thread finishes first.
        if (_pqRequests.WaitForItem(5))
          _pqRequests.ProcessNext();  
      }
      while (!stop);
    }

    public void ClearQueues()
    {
      _pqResponses.Clear();
      _pqRequests.Clear();
    }

    public void StopWorker()
    {
      stop = true;
      ClearQueues();
      // The short sleep gives the loop a chance to see stop before this returns; the thread is not
      // joined.
      Thread.Sleep(5);
    }

    public void WaitForAllDone()
    {
      // Waits at most 60 seconds and only logs the outcome, so the caller is not told whether the
      // work finished.
      if (!_mrevIsAllDone.WaitOne(60000, false))
      {
        Log.Info("NetworkServiceQueue.WaitFarAllDone: !!!!!!!!!!!!! No signal received");
      }
      else
      {
        Log.Info("NetworkServiceQueue.WaitForAllDone: Signal received");
      }
    }

    public void HandleJob(object sender, WorkEventArgs<RequestBase> job)
    {
      // Without a work handler the job is dropped and the done event is left as it is.
      if (_appJHFunc == null)
        return;

      Log.Info("---------- NetworkServiceQueue: new job ----------");
      Log.Info("NetworkServiceQueue: Work thread about to execute #" + job.GetItem().GetWorkQueueId().ToString());
      Response nResp = _appJHFunc(job.GetItem().GetWorkQueueId(), job.GetItem());
      Log.Info("  Work thread executed #" + job.GetItem().GetWorkQueueId().ToString());

      if (_appJRHFunc == null)
      {
        lock (_pqResponses)
        {
          _pqResponses.Enqueue(nResp);
        }
      }
      else
      {
        _appJRHFunc(job.GetItem().GetWorkQueueId(), nResp);
      }

      // After each job the event is set only if nothing else is queued, so WaitForAllDone wakes
      // after the last queued job rather than after every job.
      lock (_pqRequests)
      {
        if (_pqRequests.Count() == 0)
        {
          _mrevIsAllDone.Set();
          Log.Info("NetworkServiceQueue: All work from the queue consumed.");
        }
        else
        {
          _mrevIsAllDone.Reset();
        }
      }
    }

    public void HandleNotification(object sender, NotificationEventArgs args)
    {
    }
  }
}
