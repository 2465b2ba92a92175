/*
 * Runs queued transaction items on a pool of worker threads whose size follows the width each item
 * asks for. Callers push items through scheduleTransactionProcessing, which stamps each one with a
 * rising key. Each WorkProcessingThread repeatedly calls processTransactionsQueue, which readies
 * an item under the list lock, decides whether this thread may run it, retires or adds threads,
 * and then hands the item to the list for processing. The handlers registered in init receive
 * finished items, pass them to the caller's delegates, and signal _nothingInQueueEvent and the
 * drained handler once the list is empty. Queue state and counters are changed while holding a
 * lock on the _workItemQueue object itself.
 */
using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

namespace Norvinia.Protocol
{
	public sealed class TransactionItemProcessingQueue
	{
		public delegate TransactionItem ProcessTransactionDelegate (int key, TransactionItem transaction);
		public delegate void WorkCompletedDelegate (int key, TransactionItem transaction, WorkCompletedArgument earg);
		public delegate void QueueDrainedDelegate (int key, TransactionItem transaction);
		/// <summary>
		/// Scores one item given the thread's queue ID and the number of threads in use;
		/// selectWorkItemFromQueue hands it to the list's selection while holding the lock.
		/// </summary>
		public delegate int TransactionItemIDReadyWorkSelectionFilter (TransactionItem transaction, int threadQueueID, int queueThreadsInUse);
		public delegate TransactionItem TransactionSegmentedTriggerDelegate (TransactionItem transaction, TransactionItemEventArgs e);
		
		/// <summary>
		/// At most one of the two processing delegates runs per completion: when both are set,
		/// _processTransactionDelegate wins and the segmented trigger is skipped.
		/// </summary>
		private ProcessTransactionDelegate _processTransactionDelegate;
		private WorkCompletedDelegate _workCompletedDelegate;
		private QueueDrainedDelegate _queueDrainedDelegate;
		private TransactionSegmentedTriggerDelegate _transactionSegmentedTriggerDelegate;
		
		/// <summary>
		/// Starts signalled, so waitForEmptyWorkQueue returns at once before anything is scheduled;
		/// it is reset on each schedule and on a deferred flush, and set again when a completion
		/// finds the list empty.
		/// </summary>
		protected ManualResetEvent _nothingInQueueEvent = new ManualResetEvent(true);
		
		/// <summary>
		/// Set only by shutdownScheduling and cleared nowhere in this class; after that, scheduling
		/// returns -1 and worker passes end.
		/// </summary>
		protected bool _exitting = false;
		
		/// <summary>
		/// Next key to hand out: the first scheduled item gets 1000 and the next gets 1001.
		/// </summary>
		protected int _workQueueID = 1000;
		
		protected string _description = String.Empty;

		protected List<WorkProcessingThread> _workProcessingThreads = new List<WorkProcessingThread>();
		private NonBlockingList<TransactionItem> _workItemQueue = new NonBlockingList<TransactionItem>();
		
		private object _poolResizeLock = new object();
		private object _threadListLock = new object();
		/// <summary>
		/// Incremented per schedule and overwritten with the list count at each completion; a
		/// completion that finds the list empty raises the drained event only when this is above
		/// zero, so the event fires on the change to empty and not on every completion that sees an
		/// empty list.
		/// </summary>
		private int _previouslyOutstandingItems;
		/// <summary>
		/// Initial pool size; init reads it, so constructors that take a thread count must assign
		/// it before calling init.
		/// </summary>
		protected int _maxParallelThreads=1;
		
		public TransactionItemProcessingQueue()
		{
			init();
		}
		public TransactionItemProcessingQueue (string description)
		{
			init ();
			_description = description;
		}
		
		public TransactionItemProcessingQueue(ProcessTransactionDelegate transactionProcessingDelegate)
		{
			init();
			setProcessTransactionDelegate (transactionProcessingDelegate);
		}
		
		public TransactionItemProcessingQueue(ProcessTransactionDelegate transactionProcessingDelegate, string description)
		{
			init();
			setProcessTransactionDelegate (transactionProcessingDelegate);
			_description = description;
		}

		public TransactionItemProcessingQueue(ProcessTransactionDelegate transactionProcessingDelegate, WorkCompletedDelegate workCompletedHandler, string description)
		{
			init();
			setProcessTransactionDelegate (transactionProcessingDelegate);
			_description = description;
			_workCompletedDelegate = workCompletedHandler;
		}
		
		public TransactionItemProcessingQueue(ProcessTransactionDelegate transactionProcessingDelegate, WorkCompletedDelegate workCompletedHandler, string description, QueueDrainedDelegate queueDrainedHandler)
		{
			init();
			setProcessTransactionDelegate (transactionProcessingDelegate);
			_description = description;
			_workCompletedDelegate = workCompletedHandler;
		    _queueDrainedDelegate = queueDrainedHandler;
		}

		public TransactionItemProcessingQueue(ProcessTransactionDelegate transactionProcessingDelegate, WorkCompletedDelegate workCompletedHandler, string description, QueueDrainedDelegate queueDrainedHandler, int maxThreadCount)
		{
			// Assigned before init so the initial pool is built at this size instead of 1.
			_maxParallelThreads = maxThreadCount;
			init();
			setProcessTransactionDelegate (transactionProcessingDelegate);
			_description = description;
			_workCompletedDelegate = workCompletedHandler;
		    _queueDrainedDelegate = queueDrainedHandler;
		}
		
		public TransactionItemProcessingQueue(TransactionSegmentedTriggerDelegate transactionProcessingDelegate, WorkCompletedDelegate workCompletedHandler, string description, QueueDrainedDelegate queueDrainedHandler, int maxThreadCount)
		{
			_maxParallelThreads = maxThreadCount;
			init();
			_transactionSegmentedTriggerDelegate = transactionProcessingDelegate;
			_description = description;
			_workCompletedDelegate = workCompletedHandler;
		    _queueDrainedDelegate = queueDrainedHandler;
		}
		
		private void init()
		{
			_workItemQueue.setQueueCompletedHandler (new NonBlockingList<TransactionItem>.QueueCompletedHandler (processTransactionQueued));
			_workItemQueue.setWorkCompletedHandler (new NonBlockingList<TransactionItem>.WorkCompletedHandler (processWorkCompleted));

			// Builds the starting pool of _maxParallelThreads threads, numbered from zero.
			setMaximumParallelThreads ("Initial thread pool: ", _maxParallelThreads);
		}

		public void setProcessTransactionDelegate (ProcessTransactionDelegate transactionProcessingDelegate)
		{
			_processTransactionDelegate = transactionProcessingDelegate;
		}
		
		public int getWorkItemQueueCount ()
		{
			return _workItemQueue.count ();
		}
		
		public void setDescription (string description)
		{
			lock (_workItemQueue)
			{
				_description=description;
			}
		}
		
		public void setCanDispatchWorkItems (bool canDispatch)
		{
			lock (_workItemQueue)
			{
				BugLog.ONDEBUG ("CAN DISPATCH WORK ITEMS SET TO " + canDispatch.ToString ());
				_workItemQueue.setCanReadyNextItem (canDispatch);
			}
		}
		
		/// <summary>
		/// Prunes threads whose worker has reported exit, walking backwards so each RemoveAt leaves
		/// the entries still to visit in place, then returns the remaining count, which is read
		/// after the lock is released.
		/// </summary>
		public int getThreadCount ()
		{
			lock (_threadListLock)
			{
				if (_workProcessingThreads.Count > 0)
				{
					for (int i = _workProcessingThreads.Count-1; i > 0; i--)
					{
						if (_workProcessingThreads[i].hasExited ())
						{
							_workProcessingThreads.RemoveAt (i);
						}
					}
				}
			}	
			
			return _workProcessingThreads.Count;
		}
		
		/// <summary>
		/// Only grows the pool. New workers are numbered from the current count and started with
		/// dispatch off, then each new slot is made dispatchable. Example: with 2 threads and a
		/// target of 4, threads 2 and 3 are started and indices 2 and 3 are enabled. A pool that is
		/// already large enough is left as it is.
		/// </summary>
		protected void setMaximumParallelThreads (string description, int threadCount)
		{
			lock (_poolResizeLock)
			{
				int count = getThreadCount ();
				int i = count;
				
				if (count < threadCount)
				{
					BugLog.ONDEBUG ("setMaximumParallelThreads: " + description + "Current Thread Pool is smaller than desired pool size (" + i.ToString () + "/" + threadCount.ToString ());
					
					while (getThreadCount () < threadCount)
					{

						WorkProcessingThread thread = new WorkProcessingThread();
					
						// Passing false keeps the worker from calling processTransactionsQueue
						// until the loop below enables it; by then it is in _workProcessingThreads
						// and counted by getThreadCount.
						thread.start(i++, new WorkProcessingThread.workProcessDelegate(processTransactionsQueue), false);
						_workProcessingThreads.Add(thread);
						
					}
					
					for (int y = count; y < threadCount; y++)
					{
						_workProcessingThreads[y].dispatchable ();
					}
					BugLog.ONDEBUG ("setMaximumParallelThreads: " + description + "Current Thread Pool size expanded to " + getThreadCount ().ToString () + "/" + threadCount.ToString ());
				}
			}	
		}

		/// <summary>
		/// Resizes the pool to threadCount clamped to 1..100 (0 becomes 1, 150 becomes 100) while
		/// the list's readiness gate is closed, then restores the gate to its earlier state. Growth
		/// goes through the protected overload. Shrinking removes threads from the end one by one;
		/// when exitAsPossible is false, each thread first gets terminateTimeout ms to finish its
		/// current pass. Returns the count after pruning.
		/// </summary>
		private int setMaximumParallelThreads (int threadCount, bool exitAsPossible, int terminateTimeout)
		{
			int nowThreadCount = 0;

			lock (_workItemQueue)
			{
				if (threadCount < 1)
				{
					threadCount = 1;
				}
				
				if (threadCount > 100)
				{
					threadCount = 100;
				}
				
				bool wasCanDispatch = _workItemQueue.isCanReadyNextItem ();
				
				_workItemQueue.setCanReadyNextItem(false);
				
				int threadCountPresent = getThreadCount ();
				
				BugLog.ONDEBUG ("*+-+* Current Thread Count: " + threadCountPresent.ToString () + "/" + threadCount.ToString () + " exitAsPossible:" + exitAsPossible.ToString () + " timeout:" + terminateTimeout.ToString ());
				
				int previousThreadCount = threadCountPresent;
				
				if (threadCountPresent < threadCount)
				{
					setMaximumParallelThreads (" [may throw index exception since list is overwritten, ok to ignore]", threadCount);
				}
				else if (threadCountPresent > threadCount)
				{
					// The clamped count is always at least 1, so the while condition stays true
					// and the loop ends only at the break, once getThreadCount reaches the target.
					do
					{
						int j = getThreadCount () - 1;
						_workProcessingThreads[j].prohibitDispatch ();
						if (exitAsPossible == false)
						{
							_workProcessingThreads[j].terminate (terminateTimeout);
						}
						_workProcessingThreads[j].exit ();
						_workProcessingThreads.RemoveAt(j);

						if (getThreadCount () == threadCount)
						{
							break;
						}
					} while (threadCount > -1);
				}
				else
				{
					BugLog.ONDEBUG ("*+-+* Thread estimates already match :" + threadCountPresent.ToString () + "/" + threadCount.ToString () + ".");
				}

				nowThreadCount = getThreadCount ();
				
				if (previousThreadCount != threadCount)
			 	{
			 		BugLog.ONDEBUG ("Work queue balanced to targetted threads: " + previousThreadCount.ToString () + "/" + threadCount.ToString () + "->" + nowThreadCount.ToString ());
			 	}

				_workItemQueue.setCanReadyNextItem (wasCanDispatch);
			}

			return nowThreadCount;
		}

		/// <summary>
		/// Returns the new key, or -1 once shutdown has begun. The empty event is reset and the key
		/// is stamped under the same lock as the push, so waitForEmptyWorkQueue blocks from here
		/// until a completion finds the list empty.
		/// </summary>
		public int scheduleTransactionProcessing(TransactionItem transaction)
		{
			int key = 0;
			
			if (_exitting == true)
			{
				return -1;
			}			

			int workCount = 0;

			lock (_workItemQueue)
			{
				_nothingInQueueEvent.Reset ();
				
				key = _workQueueID++;
				transaction.setKey(key);
				_previouslyOutstandingItems++;
				_workItemQueue.push(transaction);
			}

			// This count only feeds the log line below.
			lock (_workItemQueue)
			{
				workCount = _workItemQueue.getUnqueuedItemsCount ();
			}
			
			BugLog.ONDEBUG ("scheduleWorkProcessingThread: Work Item to Dispatch =" + transaction.getID ().ToString () + 
			" Key=" + transaction.getKey ().ToString () + 
			" Description=" + transaction.getDescription () + 
			" Threads=" + _workProcessingThreads.Count.ToString () + 
			" Queued=" + workCount.ToString ());

			return key;
		}
		
		public bool canScheduleTransactionProcessing  ()
		{
			if (_exitting == true)
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// _exitting is set first, so new schedules are refused and worker loops stop. After a 20
		/// ms pause every thread loses dispatch, pending items are dropped, and exit is called on
		/// each thread, which joins any thread not already stopping. The pool list is emptied last,
		/// and since nothing resets _exitting, this queue cannot schedule again.
		/// </summary>
		public void shutdownScheduling()
		{
			BugLog.ONDEBUG ("shutting down scheduling");

			if (_exitting == true)
			{
				BugLog.ONDEBUG ("processQueue already exitted");
				return;
			}

			BugLog.ONDEBUG ("processQueue exitting, active threads: " + getThreadCount ().ToString () + ".");
			
			_exitting=true;
			
			Thread.Sleep (20);
			_workProcessingThreads.ForEach (delegate (WorkProcessingThread thread) { thread.prohibitDispatch (); });
			
			BugLog.ONDEBUG ("processQueue exitting = true");
			
			_workItemQueue.clear ();
			
			BugLog.ONDEBUG ("threads will attempt wind down at " + getThreadCount ().ToString () + ".");
			
			_workProcessingThreads.ForEach (delegate (WorkProcessingThread thread) { thread.exit (); });
			
			BugLog.ONDEBUG ("processQueue threads exitted");
			
			_workProcessingThreads.Clear ();
			
			BugLog.ONDEBUG ("*** Shutting Down");
		}
		
		/// <summary>
		/// Returns at once when the list is empty; otherwise blocks up to 60 seconds for a
		/// completion to signal _nothingInQueueEvent. On timeout it logs a warning and returns, and
		/// the caller is not told which case occurred.
		/// </summary>
		public void waitForEmptyWorkQueue ()
		{
			int qcount = 0;
		
			lock (_workItemQueue)
			{
				qcount = _workItemQueue.count ();
			}
			
			if (qcount == 0)
			{
				return;
			}

			if (!_nothingInQueueEvent.WaitOne (60000, false))
			{
				BugLog.ONWARNING ("work queue did not complete");
				return;
			}
			else
			{
				BugLog.ONDEBUG ("work queue completed");
			}
		}
		
		/// <summary>
		/// Loop form of a worker pass that runs until shutdown or until a pass asks its thread to
		/// stop; the pool itself starts threads with the two-argument overload below.
		/// </summary>
		protected void processTransactionsQueue(WorkProcessingThread sender)
		{
			bool hadWork = false;
			
			while (!_exitting)
			{
				hadWork = false;
				
				if (processTransactionsQueue (sender, out hadWork))
				{
					break;
				}
			}
		}
		
		// Returns true when the calling thread should stop running.
		protected bool processTransactionsQueue(WorkProcessingThread sender, out bool hadWork)
		{
			// Placeholder so the status line can read an ID and a key even when nothing is
			// readied; readyItem receives it by ref.
			TransactionItem transaction = new TransactionItem();
			bool haveWorkItem = false;
			
			hadWork = false;

			// Snapshot of the shutdown flag: a pass that starts after shutdown does nothing and
			// tells its thread to stop.
			bool exitThread = _exitting;

			ProgressTracker progress = null;
			
			if (!exitThread)
			{
				lock (_workItemQueue)
				{
					int requiredWidth = 1;
					int threadCount = getThreadCount ();
					int numberUnqueued = _workItemQueue.getUnqueuedItemsCount ();
					int threadIndex = sender.getThreadID ();
					int reqCommited = 0;
					int previousWidth = 0;
					bool previousFlushRequired = false;
					
					haveWorkItem = _workItemQueue.readyItem (ref transaction);

					if (haveWorkItem)
					{
						// An item's queueID is its required width, the number of threads that must
						// exist for it to run; values below 1 count as 1.
						requiredWidth = transaction.queueID;
						progress = transaction.getProgressTracker ();

						if (progress != null)
						{
							progress.stepHappendPrepareToDispatch ();
							reqCommited = progress.getCommitedCount ();
						}
						
						if (requiredWidth < 1)
						{
							requiredWidth = 1;
						}

						// Only the flush-download-page operation is checked against earlier work.
						previousFlushRequired = transaction.operationType == TransactionItem.opType.kSTSCommand_FlushDownloadPage;
					}
					if (!haveWorkItem)
					{
						requiredWidth = 1;
					}
					
					if (previousFlushRequired)
					{
						previousWidth = 1;
						if (numberUnqueued > 1)
						{
							// Scores this flush as 0 and every other item by its queueID, and uses
							// the list's result as previousWidth; with a single unqueued item,
							// previousWidth stays 1.
							previousWidth = _workItemQueue.selectItemFromQueue ((item, threadQueueID, queueThreadsInUse) => item == transaction ? 0 : item.queueID);
						}
					}
					
					string status = "Thread=" + threadIndex.ToString () + 
						", " + threadCount.ToString () + 
						" Unqueued=" + numberUnqueued.ToString () + 
						" Required Width=" + requiredWidth.ToString () + 
						" Previous must finish=" + previousFlushRequired.ToString () + 
						" Committed=" + reqCommited.ToString () + 
						" Previous Width=" + previousWidth.ToString () + 
						" Id=" + transaction.getID ().ToString () + 
						" Key=" + transaction.getKey ().ToString ();

					// a flush must wait until the work ahead of it has finished
					if (reqCommited + previousWidth > 1)
					{
						// Example: one committed step plus a previousWidth of 1 gives 2, so the
						// flush waits; with nothing committed the sum is 1 and it proceeds. If the
						// flush is the only unqueued item it is just left readied. Otherwise it is
						// popped and pushed again with its key unchanged, and the empty event is
						// reset because the item is still outstanding.
						if (previousFlushRequired)
						{
							if (numberUnqueued == 1)
							{
								haveWorkItem = false;
							}
							else
							{
								haveWorkItem = _workItemQueue.popReadiedItem (out transaction);
								_nothingInQueueEvent.Reset ();
								_workItemQueue.push (transaction);
								haveWorkItem = false;
								BugLog.ONDEBUG ("Flush deferred behind outstanding work, key=" + transaction.getKey ().ToString () + ": " + status);
							}
						}
					}

                    // Width decision, with threadIndex counted from zero. Example with 4 threads
                    // and a required width of 2: threads 2 and 3 retire, threads 0 and 1 wait, and
                    // once pruning brings the count to 2 the first branch lets a thread take the
                    // item. With a width of 6 and 4 threads, the pool grows and this thread takes
                    // the item now. With no item and nothing committed, any thread of index 1 or
                    // more retires, so an idle pool shrinks.
                    if (!haveWorkItem || (haveWorkItem && requiredWidth == threadCount))
                    {
                        if (!haveWorkItem && reqCommited == 0 && requiredWidth < threadCount && threadIndex + 1 > requiredWidth)
                        {
                            // surplus thread with nothing to do
                            haveWorkItem = false;
                            exitThread = true;

                            BugLog.ONDEBUG ("Thread Width restriction ahead: " + status);
                        }
                    }
                    else if (requiredWidth < threadCount && threadIndex + 1 > requiredWidth)
                    {
                        // thread lies outside the required width
                        BugLog.ONDEBUG ("Decrease, thread retiring: " + status);
                        haveWorkItem = false;
                        exitThread = true;
                    }
                    else if (requiredWidth < threadCount)
                    {
                        BugLog.ONDEBUG ("Waiting for thread width: " + status);
                        haveWorkItem = false;
                    }
                    else if (requiredWidth > threadCount)
                    {
                        BugLog.ONDEBUG ("Expand: " + status);
                        setMaximumParallelThreads ("Execute: ", requiredWidth);
                    }

                    if (haveWorkItem)
                    {
                        // Popped while the lock is still held, so no other worker can pop between
                        // this pass's checks and this pop.
                        haveWorkItem = _workItemQueue.popReadiedItem (out transaction);

                        if (!haveWorkItem)
                        {
                            BugLog.ONERROR ("Readied item could not be popped");
                        }
                    }
                }

				// The item runs outside the lock so other workers can ready items meanwhile;
				// isProcessing is true only for the duration of processItem.
				if (haveWorkItem)
				{
					hadWork = true;
					sender.incrementRunTimes();
					
					if (progress != null)
					{
						progress.stepHappendPreExecute (transaction.getKey ());
					}
					
					transaction.isProcessing = true;
					_workItemQueue.processItem (sender, transaction, sender.getThreadID (), _workProcessingThreads.Count);
					transaction.isProcessing = false;

					if (progress != null)
					{
						progress.stepHappendPostExecute (transaction.getKey ());
					}
				}
				else if (!exitThread)
				{					
					System.Threading.Thread.Sleep(3);			// To avoid blocking the cpu on empty queue spins
				}
			}

			return exitThread;
		}

		/// <summary>
		/// Runs the caller's filter over the list while holding the lock and returns the list's
		/// result for it.
		/// </summary>
		public int selectWorkItemFromQueue (TransactionItemIDReadyWorkSelectionFilter filter)
		{
			int returnID = 0;

			lock (_workItemQueue)
			{
				returnID = _workItemQueue.selectItemFromQueue ((item, threadQueueID, queueThreadsInUse) => filter (item, threadQueueID, queueThreadsInUse));
			}

			return returnID;
		}
		
		/// <summary>
		/// Registered in init as the list's queue-completed handler. With neither processing
		/// delegate set, it logs and returns, so the item is not marked complete and the empty
		/// event and drained handler are not touched.
		/// </summary>
		public void processTransactionQueued (object sender, ProcessQueueCompletionArgument<TransactionItem> arg)
		{
			if (_processTransactionDelegate == null && _transactionSegmentedTriggerDelegate == null)
			{
				BugLog.ONERROR ("No consumer of:" + _description);
				return;
			}
			
			processCompletionOfTransaction (sender, arg);
		}
		
		/// <summary>
		/// Gives a finished item to the consumer, then updates the drain state; threadQueueID is
		/// the worker's run counter when the argument carries a thread. Example: scheduling two
		/// items raises the outstanding count to 2. A completion that sees one item left resets the
		/// event and stores 1, and the next completion that sees 0 sets the event, calls the
		/// drained handler and stores 0.
		/// </summary>
		internal void processCompletionOfTransaction (object sender, ProcessQueueCompletionArgument<TransactionItem> arg)
		{
			int openCount = 0;
			int threadQueueID=0;
			WorkProcessingThread thread = null;
			
			if (arg.getThread () !=null)
			{
				thread = (WorkProcessingThread) arg.getThread ();
				threadQueueID= thread.getQueueID();
			}

			lock (_workItemQueue)
			{
				openCount = _workItemQueue.count ();
			}
			
			BugLog.ONDEBUG ("Queue " + _description + ": processCompletedTransaction is shipping away transaction " + arg.getTransactionID().ToString () + 
                     " Id=" + arg.getTransactionItem().getID().ToString () + 
                     " Key=" + arg.getTransactionItem().getKey().ToString () + 
                     " Open=" + openCount.ToString () + 
                     " Tx=" + arg.getTransactionID().ToString () + 
                     ", " + arg.getThreadQueueID().ToString ());

			BugLog.ONINFO ("Completion Tx=" + arg.getTransactionID().ToString () + 
                     ", " + arg.getThreadQueueID().ToString () + 
                     " Thread Queue=" + threadQueueID.ToString () + 
                     " Key=" + arg.getTransactionItem().getKey().ToString () + 
                     " Queue=" + arg.getTransactionItem().queueID.ToString ());
			
			if (_processTransactionDelegate != null)
			{
				_processTransactionDelegate (arg.getTransactionItem ().getKey (), arg.getTransactionItem ());
			}
			else if (_transactionSegmentedTriggerDelegate != null)
			{
				// The event args are disposed as soon as the trigger returns, so the trigger must
				// not keep them.
				using (TransactionItemEventArgs e = new TransactionItemEventArgs ())
				{
					e.argIndex = arg.getThreadQueueID ();
					e.argKey = arg.getTransactionID ();
					e.argCurrentKey = arg.getTransactionItem().getKey ();
					
					if (thread != null)
					{
						e.argCurrentIndex = thread.getQueueID();
					}
					
					_transactionSegmentedTriggerDelegate (arg.getTransactionItem (), e);
				}
			}

			lock (_workItemQueue)
			{
				openCount = _workItemQueue.count ();
			}

			BugLog.ONDEBUG ("Queue " + _description + " completed transaction " + arg.getTransactionID().ToString () + 
                     " Id=" + arg.getTransactionItem().getID().ToString () + 
                     " Key=" + arg.getTransactionItem().getKey().ToString () + 
                     " Open=" + openCount.ToString ());
			
			// Marking the item complete, reading the count and updating the event all happen under
			// one lock, so a concurrent schedule cannot slip in between the read and the event
			// change.
			lock (_workItemQueue)
			{
				arg.getTransactionItem().hasBeenProcessedComplete (true);

				int pcount = _workItemQueue.count ();
				
				if (_previouslyOutstandingItems > 0 && pcount == 0)
				{
					_nothingInQueueEvent.Set();
					
					BugLog.ONDEBUG ("Queue Done Event:  Queue=" + _description + 
					         ", Tx=" + arg.getTransactionID ().ToString () +  
					         ", Ix=" + arg.getThreadQueueID ().ToString ());

					if (_queueDrainedDelegate != null)
					{
						_queueDrainedDelegate (arg.getTransactionItem ().getKey (), arg.getTransactionItem ());
					}
				}
				else
				{
					BugLog.ONDEBUG ("Queue " + _description + " has: " + _workItemQueue.count ().ToString ());

					_nothingInQueueEvent.Reset();
				}
				
				_previouslyOutstandingItems = pcount;
			}
		}

		/// <summary>
		/// Registered in init as the list's work-completed handler. It does nothing when no handler
		/// was supplied; otherwise it clears isProcessing, records the post-execute step and
		/// forwards the item with its key.
		/// </summary>
		public void processWorkCompleted (object sender, WorkCompletedArgument arg)
		{
			if (_workCompletedDelegate != null)
			{
				TransactionItem transaction = (TransactionItem) arg.getItem ();

				if (transaction != null)
				{
					transaction.isProcessing = false;

					ProgressTracker progress = transaction.getProgressTracker ();

					if (progress != null)
					{
						progress.stepHappendPostExecute (transaction.getKey ());
					}

					_workCompletedDelegate (transaction.getKey (), transaction, arg);
				}
			}
		}
	}
}
