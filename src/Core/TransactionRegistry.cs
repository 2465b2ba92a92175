/*
 * Keeps the open TransactionContext objects and routes incoming packets to them. Contexts are
 * added when they are created and removed by request id, including when a finished context calls
 * back into OnContextDispose. PushResponse matches a received packet against each context's
 * expected ACK and response ids, checks its data id against the request, and hands the packet to
 * that context. One Mutex guards the list; Find takes no lock itself, so its callers hold it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Calendar;
using CommandLine;
using Messages;

namespace Core
{
  public class TransactionRegistry
  {
    public delegate int TransactionMatcher(TransactionContext context, int index);

    protected List<TransactionContext> _transactions = new List<TransactionContext>();
    /// <summary>
    /// A Mutex can be taken again by the thread that owns it, so code reached from PushResponse
    /// while the lock is held can call the locking methods here on the same thread.
    /// </summary>
    protected Mutex _datamutex = new Mutex();

    public int AddTransaction(TransactionContext context)
    {
      _datamutex.WaitOne();
      _transactions.Add(context);
      int count = _transactions.Count;
      _datamutex.ReleaseMutex();
      return count;
    }

    public TransactionContext CreateTransaction(NmsProtocol protocol, Commands.TransactionItem request, ushort requestId, out int count)
    {
      // OnContextDispose is passed in, so a completed context removes itself from this registry.
      TransactionContext context = new TransactionContext(OnContextDispose, protocol, request, requestId);
      count = AddTransaction(context);
      return context;
    }

    public int GetCount()
    {
      _datamutex.WaitOne();
      int count = _transactions.Count;
      _datamutex.ReleaseMutex();
      return count;
    }

    /// <summary>
    /// Every item is tested, and a later match overwrites an earlier one, so the last matching
    /// context and its index are returned. For example, matches at 1 and 3 give index 3, and remove
    /// drops only that one. With no match the result is null and the index is -1.
    /// </summary>
    public TransactionContext Find(TransactionMatcher matcher, bool remove, out int index)
    {
      index = -1;
      int idx = 0;
      TransactionContext item = null;
      int found_idx = -1;
      _transactions.ForEach(context =>
      {
        if (matcher(context, idx) == 0)
        {
          item = context;
          found_idx = idx;
        }

        idx++;
      });
      index = found_idx;
      if (remove && found_idx > -1)
        _transactions.RemoveAt(found_idx);
      return item;
    }

    /// <summary>
    /// Takes no lock; GetByRequestId and RemoveByRequestId hold the mutex around it.
    /// </summary>
    private TransactionContext FindWithIndex(ushort requestId, out int index)
    {
      index = -1;
      return Find((context, _) => context._nmsReqId == requestId ? 0 : -1, false, out index);
    }

    /// <summary>
    /// Removes the matching context and reports through found whether any context had the id.
    /// </summary>
    public TransactionContext FindByRequestId(ushort requestId, out bool found)
    {
      _datamutex.WaitOne();
      int found_idx = -1;
      found = false;
      var wasFound = false;
      TransactionContext result = Find((context, _) =>
      {
        if (context._nmsReqId == requestId)
        {
          wasFound = true;
          return 0;
        }
        return -1;
      }, true, out found_idx);
      found = wasFound;
      _datamutex.ReleaseMutex();
      return result;
    }

    public TransactionContext GetByRequestId(ushort requestId)
    {
      _datamutex.WaitOne();
      int index = -1;
      TransactionContext context = FindWithIndex(requestId, out index);
      _datamutex.ReleaseMutex();
      return context;
    }

    public TransactionContext RemoveByRequestId(ushort requestId)
    {
      _datamutex.WaitOne();
      int index = -1;
      TransactionContext context = FindWithIndex(requestId, out index);
      if (index > -1)
        _transactions.RemoveAt(index);
      _datamutex.ReleaseMutex();
      return context;
    }

    public bool PushResponse(Packet packet)
    {
      ushort rcvdReqId = packet.Routing().RequestId();
      bool isErrorOrValue = packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR || packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE;
      bool isAck = packet.Command.GetFrameType() == FrameInfo.FrameType.ACK;
      int found_idx = -1;
      bool delivered = false;
      _datamutex.WaitOne();
      // ACKs match the expected ACK id. VALUE and ERROR frames match the expected response id or,
      // with an error logged, the sent request id itself. Other frame types match nothing.
      TransactionContext context = Find((candidate, _) =>
      {
        if (isAck && rcvdReqId == candidate.expectedAckReqId)
          return 0;
        if (isErrorOrValue && rcvdReqId == candidate.expectedResponseReqId)
          return 0;
        if (isErrorOrValue && (rcvdReqId == candidate.expectedResponseReqId || rcvdReqId == candidate._nmsReqId))
        {
          Log.Error("ProtNms.PushToTrnCtx( ): Sent REQ w/ REQID=x" + candidate._nmsReqId.ToString("X4") + " -> Expected RES REQID=x" + candidate.expectedResponseReqId.ToString("X4") + " DOES NOT MATCH received REQID=x" + rcvdReqId.ToString("X4"));
          return 0;
        }
        return -1;
      }, false, out found_idx);
      if (context != null)
      {
        delivered = true;
        if (isErrorOrValue)
        {
          NmsId requestedId = (NmsId)(ushort)0;
          NmsId receivedId = (NmsId)(ushort)0;
          // If either id cannot be read, both fall back to zero.
          try
          {
            requestedId = context._req.GetValueId();
            receivedId = packet.Command.GetId();
          }
          catch (Exception)
          {
            requestedId = (NmsId)(ushort)0;
            receivedId = (NmsId)(ushort)0;
          }
          // When the returned data id differs from the requested one, the packet is still
          // delivered unless the requested id is not a known command id. A get-all id skips the
          // second log.
          if (requestedId != (NmsId) null && receivedId != (NmsId) null && requestedId != receivedId)
          {
            if (!ProtocolHelper.IsKnownCommandId(requestedId.FormatDotted()))
            {
              Log.Error("ProtNms.IsExpctResp( ): Expected req-DATA ID=" + requestedId.FormatDotted() + " DOES NOT MATCH res-DATA ID=" + receivedId.FormatDotted());
              delivered = false;
            }
            if (!ProtocolHelper.IsGetAllValuesId(requestedId.FormatDotted()))
              Log.Error("ProtNms.IsExpctResp( ): Expected req-DATA ID=" + requestedId.FormatDotted() + " DOES NOT MATCH res-DATA ID=" + receivedId.FormatDotted());
          }
        }
        if (delivered)
          context.HandleResponse(packet);
      }
      _datamutex.ReleaseMutex();
      if (context == null)
      {
        if (isAck)
          Log.Error("ProtNms.PushToTrnContext() WARNING unexpected ACK trn id x" + rcvdReqId.ToString("X4"));
        else if (isErrorOrValue)
          Log.Error("ProtNms.PushToTrnContext() WARNING unexpected VALUE/ERROR trn id x" + rcvdReqId.ToString("X4"));
      }
      return delivered;
    }

    protected void OnContextDispose(TransactionContext context, ushort requestId)
    {
      Log.Debug("ProtNms.CtxDisp() v 1/2 x" + requestId.ToString("X4") + " about the delete");
      bool found = false;
      // Removal goes through FindByRequestId, which takes the mutex; the remaining count is read
      // after the mutex is released.
      FindByRequestId(requestId, out found);
      int count = _transactions.Count;
      Log.Debug("ProtNms.CtxDisp() v 2/2 x" + requestId.ToString("X4") + ". Found and deleted is " + found.ToString() + " left: " + count.ToString());
    }
  }
}
