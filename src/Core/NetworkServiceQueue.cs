using System.Threading;
using Calendar;
using Messages;

namespace Core
{
  /// <summary>
  /// Requests get ids from 1000 upward and run one at a time on a background thread. Each response
  /// goes to the response handler if one is set; otherwise it is stored in _pqResponses.
  /// </summary>
  public class NetworkServiceQueue
  {
    public delegate Response WorkHandler(int workQueueId, RequestBase request);

    public delegate void ResponseHandler(int workQueueId, Response response);

    private WorkHandler _appJHFunc;
    private ResponseHandler _appJRHFunc;
    protected Thread processThread;
    protected bool stop;
    protected ManualResetEvent _mrevIsAllDone = new ManualResetEvent(true);
    protected int iWorkQueueId = 1000;
    private e<RequestBase> _pqRequests = new e<RequestBase>();
    private e<Response> _pqResponses = new e<Response>();

    private void Initialize()
    {
      _pqRequests.A(HandleJob);
      _pqRequests.A(HandleNotification);
      processThread = new Thread(ProcessLoop);
      // A background thread does not keep the process alive on exit.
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
        // The done event is reset under the same lock that HandleJob takes before setting it, so a
        // new request clears "all done".
        _mrevIsAllDone.Reset();
        num = NextWorkQueueId();
        request.SetWorkQueueId(num);
      }
      _pqRequests.A(request);
      return num;
    }

    public Response ExecuteRequest(RequestBase request)
    {
      EnqueueRequest(request);
      request.WaitDone();
      return request.GetResponse();
    }

    protected void ProcessLoop()
    {
      do
      {
        if (_pqRequests.A(5))
          _pqRequests.D();  
      }
      while (!stop);
    }

    public void ClearQueues()
    {
      _pqResponses.b();
      _pqRequests.b();
    }

    public void StopWorker()
    {
      stop = true;
      ClearQueues();
      Thread.Sleep(5);
    }

    public void WaitForAllDone()
    {
      // Waits at most 60 s. A timeout is only logged, so the caller carries on either way.
      if (!_mrevIsAllDone.WaitOne(60000, false))
      {
        Log.b("NetworkServiceQueue.WaitFarAllDone: !!!!!!!!!!!!! No signal received");
      }
      else
      {
        Log.b("NetworkServiceQueue.WaitForAllDone: Signal received");
      }
    }

    public void HandleJob(object sender, d<RequestBase> job)
    {
      // Without a work handler the job is dropped. It gets no response, and this call does not
      // touch the done event.
      if (_appJHFunc == null)
        return;

      Log.b("---------- NetworkServiceQueue: new job ----------");
      Log.b("NetworkServiceQueue: Work thread about to execute #" + job.A().GetWorkQueueId().ToString());
      Response nResp = _appJHFunc(job.A().GetWorkQueueId(), job.A());
      Log.b("  Work thread executed #" + job.A().GetWorkQueueId().ToString());

      if (_appJRHFunc == null)
      {
        lock (_pqResponses)
        {
          _pqResponses.A(nResp);
        }
      }
      else
      {
        _appJRHFunc(job.A().GetWorkQueueId(), nResp);
      }

      lock (_pqRequests)
      {
        if (_pqRequests.C() == 0)
        {
          _mrevIsAllDone.Set();
          Log.b("NetworkServiceQueue: All work from the queue consumed.");
        }
        else
        {
          _mrevIsAllDone.Reset();
        }
      }
    }

    public void HandleNotification(object sender, E args)
    {
    }
  }
}
