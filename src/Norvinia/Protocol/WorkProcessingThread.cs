/*
 * Wraps one background thread that either runs a dispatch callback once or keeps calling a
 * processing callback, depending on which start overload was used. Both modes act only while the
 * dispatch flag is set; jumpStart sets its first value, and prohibitDispatch and allowDispatch
 * change it later. _ready and _runCompletedEvent mark a pass in progress so terminate can wait for
 * it. sendRunCompleted marks the wrapper stopped, which hasExited reports and
 * TransactionItemProcessingQueue uses to prune its pool.
 */
using System;
using System.Threading;

namespace Norvinia.Protocol
{
	public sealed class WorkProcessingThread
	{
		public delegate void dispatchDelegate (WorkProcessingThread sender);
		public delegate bool workProcessDelegate (WorkProcessingThread sender, out bool didWork);
		
		protected Thread _thread;
		protected bool _dispatchAllowed = false;
		protected bool _isThreadRunning = false;
		protected bool _stopCompleted = false;
		protected bool _terminateInProgress = false;
		protected int _threadQueueID = 0;
		/// <summary>
		/// Counts passes that ran an item; getQueueID returns it.
		/// </summary>
		protected int _executeQueueID = 0;
		protected dispatchDelegate _dispatcher = null;
		protected workProcessDelegate _processor = null;
		protected AutoResetEvent _runCompletedEvent = null;
		protected bool _ready = true;

		protected DateTime _lastTimeMessaged = DateTime.MinValue;

		public WorkProcessingThread ()
		{
		}
		
		/// <summary>
		/// Ignored while a thread already exists. In dispatch mode the callback runs once, after
		/// dispatch is allowed.
		/// </summary>
		public void start (int queueID, dispatchDelegate dispatcherDelegate, bool jumpStart)
		{
			if (_thread == null)
			{
				_dispatcher = dispatcherDelegate;
				_processor = null;
				_threadQueueID = queueID;
				
				BugLog.ONDEBUG ("starting thread for queue " + queueID.ToString () + ".");
				
				_thread = new Thread (new ThreadStart(threadOperatingLoop));
				_thread.IsBackground=true;
				
				_dispatchAllowed = jumpStart;
				_stopCompleted = false;
				_terminateInProgress = false;
				_isThreadRunning = true;
				_ready = true;

				_runCompletedEvent = new AutoResetEvent (false);
				
				_thread.Start ();
			}
		}
		
		/// <summary>
		/// In processing mode the callback runs in a loop until it returns true or exit clears the
		/// running flag.
		/// </summary>
		public void start (int queueID, workProcessDelegate threadProcessor, bool jumpStart)
		{
			if (_thread == null)
			{
				_dispatcher = null;
				_processor = threadProcessor;
				_threadQueueID = queueID;
				
				BugLog.ONDEBUG ("starting processing thread for queue " + queueID.ToString ());
				
				_thread = new Thread (new ThreadStart(threadWorkProcessingLoop));
				_thread.IsBackground=true;
				
				_dispatchAllowed = jumpStart;
				_stopCompleted = false;
				_terminateInProgress = false;
				_isThreadRunning = true;
				_ready = true;

				_runCompletedEvent = new AutoResetEvent (false);
				
				_thread.Start ();
			}
		}
		
		/// <summary>
		/// Returns at once if stopping is already under way or done. Otherwise it clears the
		/// running flag so the loop ends after its current pass, waits up to 20 ms for that pass,
		/// then joins the thread, so the call blocks until the worker returns.
		/// </summary>
		public void exit ()
		{
			if (_terminateInProgress || _stopCompleted)
			{
				return;
			}
			
			_terminateInProgress = true;
			_isThreadRunning = false;
			
			BugLog.ONDEBUG ("Thread exit requested for " + getThreadID ().ToString () + " and will terminate on next sleep...");

			terminate (20);

			// Read once: the worker nulls _thread as it finishes.
			Thread thread = _thread;
			if (thread != null)
			{
				BugLog.ONDEBUG ("Thread exit requested for " + getThreadID ().ToString () + " waiting from thread " + Thread.CurrentThread.ManagedThreadId.ToString () + " for thread " + thread.ManagedThreadId.ToString () + ".");
				thread.Join ();
			}
			
			_thread=null;
			_dispatchAllowed = true;
			
			sendRunCompleted();
		}
		
		/// <summary>
		/// Returns true when there is no thread or it is between passes; otherwise it waits up to
		/// timeout ms for the pass to finish and returns whether it did. Dispatch is switched off
		/// first so no new pass begins.
		/// </summary>
		public bool terminate (int timeout)
		{
			if (_thread == null)
			{
				return true;
			}
			
			prohibitDispatch ();
			
			if (_ready)
			{				
				return true;
			}
			
			return _runCompletedEvent.WaitOne (timeout, false);
		}

		public bool isDispatchAllowed ()
		{
			return _dispatchAllowed;
		}
		
		public int getThreadID()
		{
			return _threadQueueID;
		}
		
		public System.Threading.Thread getSystemThread()
		{
			return _thread;
		}
		
		public int incrementRunTimes()
		{
			return ++_executeQueueID;
		}
		
		public int getQueueID()
		{
			return _executeQueueID;
		}
		
		public void prohibtDispatch()
		{
			prohibitDispatch ();
		}
		
		/// <summary>
		/// This method and allowDispatch both ignore the call once _thread has been cleared.
		/// </summary>
		public void prohibitDispatch()
		{
			if (_thread != null)
			{
				_dispatchAllowed = false;
			}
		}
		
		public void dispatchable()
		{
			allowDispatch ();
		}
		
		public void allowDispatch()
		{
			if (_thread != null)
			{
				_dispatchAllowed = true;
			}
		}
		
		protected void threadOperatingLoop ()
		{
			// Polls every 5 ms until dispatch is allowed or exit clears the running flag; if the
			// wait ended without permission, the callback is skipped.
			while (_dispatcher != null && !_dispatchAllowed && _isThreadRunning)
			{
				Thread.Sleep(5);
			}
			
			if (_dispatcher != null && _dispatchAllowed)
			{
				_ready = false;
				_runCompletedEvent.Reset ();
				
				_dispatcher (this);
				
				_ready = true;
			}
			else
			{
				_ready=true;
				
				Thread.Sleep(5);
			}
			
			sendRunCompleted ();
		}

		protected void threadWorkProcessingLoop()
		{
			bool hadWork = false;
			bool priorSignalledState = _dispatchAllowed;
			int workCount = 0;
			DateTime now = DateTime.Now;
			
			BugLog.ONDEBUG ("Thread: " + _threadQueueID.ToString() + " Begun.");
			
			do
			{
				hadWork = false;
				now = DateTime.Now;
				
				// _lastTimeMessaged starts at DateTime.MinValue, so the first pass logs at once
				// and later passes log at most every 2 seconds.
				if (now.Subtract(_lastTimeMessaged).TotalMilliseconds > 2000)
				{
					BugLog.ONDEBUG ("Thread:  " + _threadQueueID.ToString () + " is Alive, work done=" + workCount.ToString () + ".");
					_lastTimeMessaged = now;
				}
				
				if (_dispatchAllowed != priorSignalledState)
				{
					BugLog.ONDEBUG ("Thread:  " + _threadQueueID.ToString () + " is waiting = " + _dispatchAllowed.ToString ());
					priorSignalledState = _dispatchAllowed;
				}
			
				if (_dispatchAllowed)
				{
					if (_processor != null)
					{
						// _ready set to false with the event reset marks a pass in progress; the
						// block below sets both back after the callback, and terminate waits on
						// that.
						_ready = false;
						_runCompletedEvent.Reset ();
						
						if (_processor (this, out hadWork))
						{
							_isThreadRunning = false;
						}

						if (hadWork)
						{
							workCount++;
						}
					}
				}
				else
				{
					_ready = true;
					Thread.Sleep (5);
				}
			
				if (!_ready)
				{
					_ready = true;
					_runCompletedEvent.Set ();
				}
			} while (_isThreadRunning);
			
			BugLog.ONDEBUG ("Thread:  " + _threadQueueID.ToString () + " Exitting Processing");
			
			sendRunCompleted ();
		}
		
		/// <summary>
		/// Marks the wrapper stopped: dispatch goes off, _thread is cleared and the event is set so
		/// waiters in terminate wake. _stopCompleted is set last and is what hasExited returns.
		/// </summary>
		protected void sendRunCompleted ()
		{
			_terminateInProgress = true;
			prohibitDispatch ();
			
			_ready=true;
			
			_thread = null;
			
			_runCompletedEvent.Set ();
			
			_stopCompleted = true;
			
			BugLog.ONDEBUG ("Thread " + _threadQueueID.ToString () + " Exitted Processing");
		}
		
		public bool hasExited ()
		{
			return _stopCompleted;
		}
	}
}
