/*
 * Tracks one outgoing protocol request from sending to completion. SendRequest picks a reply
 * handler, arms a timeout, sends the frame and, when asked to wait, polls until the request is
 * completed. Replies arrive through HandleResponse, which updates the protocol's counters and
 * passes each packet to the selected handler. When replies do not end the request, the timer's
 * OnTimeout path does. CompleteRequest runs once: it builds the response from the gathered
 * replies, notifies the protocol and then calls the dispose handler so the owner can drop this
 * context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Calendar;
using CommandLine;
using Commands;
using Messages;

namespace Core
{
  public class TransactionContext
  {
    public delegate void ContextDisposeHandler(TransactionContext context, ushort requestId);
    protected NmsProtocol _proto;
    public Commands.TransactionItem _req;
    private TextTransaction _origTti;
    private int _jobQueueId;
    /// <summary>
    /// Cleared only by CompleteRequest; WaitForResponse keeps polling while it is true.
    /// </summary>
    public bool _waitingResp;
    public ushort _nmsReqId;
    /// <summary>
    /// An ACK must carry the sent request id, while VALUE and ERROR replies carry the id that
    /// RequestIdGenerator.IncrementValue derives from it, as set in the constructor.
    /// </summary>
    public ushort expectedAckReqId;
    public ushort expectedResponseReqId;
    public TransactionResponse resp;
    public int expected_count;
    public int got_values;
    protected ContextDisposeHandler _dlgContextDispose;
    private List<Packet> _replies = new List<Packet>();
    public TransactionHandlers.TransactionHandler _requestHandler = new TransactionHandlers.TransactionHandler(TransactionHandlers.HandleDefaultReply);
    public IntervalTimer _aTimer = new IntervalTimer();
    /// <summary>
    /// Set to 1 by the first CompleteRequest call and never cleared, so a context completes only
    /// once.
    /// </summary>
    private int _completed;

    public TransactionContext(ContextDisposeHandler disposeHandler, NmsProtocol protocol, Commands.TransactionItem request, ushort requestId)
    {
      _dlgContextDispose = disposeHandler;
      _proto = protocol;
      _aTimer.AddElapsedHandler(OnTimeout);
      _req = request;
      _origTti = request.GetRelatedTextItem();
      _waitingResp = true;
      _nmsReqId = requestId;
      expectedAckReqId = _nmsReqId;
      expectedResponseReqId = RequestIdGenerator.IncrementValue(expectedAckReqId);
    }

    public List<Packet> GetReplies()
    {
      return _replies;
    }

    public TransactionResponse SendRequest(bool waitForResponse, JobMetadata jobMeta)
    {
      string text = "";
      // The buffer reset, request counter and reply-list reset run between LockReceive and
      // UnlockReceive, so they do not overlap with other code holding the protocol's receive lock.
      _proto.LockReceive();
      _jobQueueId = jobMeta.iJobId;
      if (_proto.GetBufResetOpts() == 1)
      {
        Log.Debug("ProtNms.HREQ v " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + " : Clearing received data buffer 2022-11-16");
        _proto.ClearReceivedData();
      }

      int count = _proto.IncrementReqCount();
      Log.Debug(" ");
      _replies.Clear();
      // A zero or negative timeout on the request falls back to the protocol's transaction
      // timeout.
      if (_req.TimeoutMs <= 0)
        _req.TimeoutMs = _proto.ReadTrnTimeoutMs();
      _proto.UnlockReceive();
      string internalMark = "";
      if (_req.IsProtocolInternal)
        internalMark = "(Internal)";
      DataItem dataItem = null;
      if (_req.GetDataContent().GetCount() == 1)
      {
        dataItem = _req.GetDataContent().GetItem(0);
      }
      string commandDescription = "";
      if (dataItem != null)
        commandDescription = "  " + ProtocolHelper.GetCommandDescription(dataItem.GetDataId());
      Log.Msg("ProtNms.HREQ v " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + "/#" + _req.GetWorkQueueId().ToString() + " " + FrameUtil.FormatPacket(_req.GetPacket()) + "       |||||  " + count.ToString() + "  |||||   " + internalMark + commandDescription + jobMeta.FormatForLog(" "));
      // The request's own timeout is saved here and restored at the end, so a per-item override
      // applies to this send only. For example, a 5000 ms request with a 20000 ms item waits 20000
      // ms and is then set back to 5000. Item values of zero or 600000 and above are ignored.
      int tmoMs = _req.TimeoutMs;
      if (dataItem != null && dataItem.TrnTimeoutMs > 0 && dataItem.TrnTimeoutMs < 600000)
        _req.TimeoutMs = dataItem.TrnTimeoutMs;
      // SelectItemHandler may change dataItem and may fill text with a rejection reason.
      _requestHandler = TransactionHandlers.SelectItemHandler(ref dataItem, _req.GetFrame().Content(), ref text);
      // Delegate equality compares target and method, so this detects that RejectUnsupported was
      // chosen. In that case nothing is sent and the request fails with the handler's text, or
      // with a default message when the text is empty.
      if (_requestHandler != new TransactionHandlers.TransactionHandler(TransactionHandlers.RejectUnsupported))
      {
        // The wait is armed before the frame goes out, so a reply that completes the request at
        // once is kept and no timer fires after it.
        if (waitForResponse)
        {
          expected_count = 0;
          got_values = 0;
          _aTimer.SetInterval(_req.TimeoutMs);
          _waitingResp = true;
          _aTimer.SetEnabled(true);
        }
        _proto.SendFrame(_req, _req.GetSendDelegate(), _req.GetFrame());
        // Without waitForResponse the method returns right after sending, so the response read
        // below may still be null.
        if (waitForResponse)
          WaitForResponse();
      }
      else
      {
        if (text.Length < 1)
          text = "rejected - no handler";
        CompleteRequest(false, text);
      }

      _req.TimeoutMs = tmoMs;
      TransactionResponse resp = (TransactionResponse)_req.GetResponse();
      this.resp = resp;
      // When no response exists, an empty one is built and marked failed and invalid, so the
      // caller gets that instead of null.
      if (resp == null)
      {
        _req.SetResponse((List<Packet>) null);
        _req.AddrFromAsString = _req.GetSourceAddress().ToString();
        _req.AddrToAsString = _req.GetDestinationAddress().ToString();
        resp = (TransactionResponse)_req.GetResponse();
        this.resp = resp;
        _req.DoneOK = false;
        resp.DoneOK = false;
        resp.SetValid(false);
      }

      resp.SetWorkQueueId(_req.GetWorkQueueId());
      return resp;
    }

    protected void OnTimeout(object sender, ElapsedEventArgs args)
    {
      Log.Error("SNmsCtx( ).OnTmo - timeout tmoMs=" + _req.TimeoutMs.ToString());
      // A get-all request that has already gathered replies ends as a success on timeout; any
      // other timeout raises the protocol's timeout counter and fails with "timeout".
      if (_requestHandler == new TransactionHandlers.TransactionHandler(TransactionHandlers.HandleGetAllEnd) && _replies.Count > 0)
      {
        Log.Error("ProtNms.OnTmo( ) - ArrayGetAllHndlr ending via tmo");
        CompleteRequest(true, "");
      }
      else
      {
        _proto.IncrementTimeoutCount();
        CompleteRequest(false, "timeout");
      }

      _aTimer.SetEnabled(false);
    }

    public void AddReply(Packet packet)
    {
      Log.Debug("SNmsCtx( ) AddR ^  NewCount=" + (_replies.Count + 1).ToString());
      _replies.Add(packet);
    }

    /// <summary>
    /// Polls every 5 ms until CompleteRequest clears _waitingResp, from the timer or from a
    /// response. The protocol's ProcessReceivedData() is also called about once a second.
    /// </summary>
    protected void WaitForResponse()
    {
      DateTime lastPoll = DateTime.Now;
      DateTime now = lastPoll;
      while (_waitingResp)
      {
        Thread.Sleep(5);
        now = DateTime.Now;
        // The cast truncates, so the protocol is polled once at least 1000 ms have passed since
        // the last poll.
        if ((int) now.Subtract(lastPoll).TotalMilliseconds > 999)
        {
          lastPoll = now;
          _proto.ProcessReceivedData();
        }
      }
    }

    public void HandleResponse(Packet packet)
    {
      _proto.FixAddressMismatch(this, packet);
      Log.Msg("ProtNms.HRF  ^ " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + "/#" + _req.GetWorkQueueId().ToString() + " " + FrameUtil.FormatPacket(packet));
      if (packet.Command.GetFrameType() == FrameInfo.FrameType.ERROR)
      {
        _proto.IncrementErrorCount();
      }
      else if (packet.Command.GetFrameType() == FrameInfo.FrameType.VALUE)
      {
        _proto.IncrementValueCount();
      }
      else if (packet.Command.GetFrameType() == FrameInfo.FrameType.ACK && _req.AckDurationMs == 0)
      {
        // Only the first ACK sets the acknowledgement time, measured from the request's start
        // time.
        try
        {
          _req.AckDurationMs = (int) DateTime.Now.Subtract(_req.dtTrnStart).TotalMilliseconds;
        }
        catch (Exception ex)
        {
          Log.Error("ProtNms.handleRES: Exception: ackdur calc failed");
        }
      }

      _proto.LogDiagCounters(packet);
      _proto.OnResponseReceived(this, packet);
      // The selected handler sees every packet, ACKs included, before the packet is recorded on
      // the request.
      _requestHandler(_proto, this, packet);
      _req.SetResponseItem(packet);
      // Only non-ACK packets call ResetTiming; an ACK leaves the running timeout as it is.
      if (packet.Command.GetFrameType() == FrameInfo.FrameType.ACK)
        return;
      _aTimer.ResetTiming();
    }

    protected void OnFinished()
    {
    }

    public void CompleteRequest(bool success, string error)
    {
      // Only the first call completes: the timer and a final reply can both get here.
      if (Interlocked.Exchange(ref _completed, 1) == 1)
        return;
      bool isProtocolInternal = _req.IsProtocolInternal;
      string outcome = "++OK++ ";
      bool doneOk = success;
      if (!success)
        outcome = "--FAIL-- Err=\"" + error + "\" ";
      string text = "ProtNms.FnCr * " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + " #" + _req.GetWorkQueueId().ToString() + " R=" + _replies.Count.ToString() + "  " + outcome + " tmoMs=" + _req.TimeoutMs.ToString();
      if (!success)
        Log.Error(text);
      else
        Log.Debug(text);

      DataItem dataItem = null;
      if (_req.GetDataContent().GetCount() == 1)
      {
        dataItem = _req.GetDataContent().GetItem(0);
        // When the item's op contains "nrok" and the error mentions a timeout, the missing reply
        // counts as success: doneOk becomes true while success stays false.
        if (dataItem.GetItemOp() != null && dataItem.GetItemOp().IndexOf("nrok") >= 0 && error.ToLower().IndexOf("timeout") >= 0)
        {
          OnFinished();
          Log.Error("ProtNms.FnCr *  " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + "/#" + _req.GetWorkQueueId().ToString() + " 2016-01-08 No RESP, but \"OK\" since 'iopt':'nrok'");
          doneOk = true;
        }
      }
      _req.SetResponse(_replies);
      _req.AddrFromAsString = _req.GetSourceAddress().ToString();
      _req.AddrToAsString = _req.GetDestinationAddress().ToString();
      Response nr = _req.GetResponse();
      _req.DoneOK = doneOk;
      nr.DoneOK = doneOk;
      nr.OptErrorText = error;
      nr.SetValid(doneOk);
      // Protocol-internal requests skip item completion and the event, so only the response fields
      // are updated.
      if (!isProtocolInternal)
      {
        // A failure whose non-empty text IsValidResponse rejects sets TriesLeft to 0 on both the
        // request and the response.
        if (!string.IsNullOrEmpty(error) && !success && !ProtocolHelper.IsValidResponse(error))
        {
          Log.Error("ProtNms.FnCr * " + _proto.GetInstanceId() + " ##" + _req.GetRelatedTextWorkQueueId() + "/#" + _req.GetWorkQueueId().ToString() + "20170117 NOTE: Stopping retries on ERROR rcvd");
          _req.TriesLeft = 0;
          nr.TriesLeft = _req.TriesLeft;
        }

        // CompleteTransactionItems receives the original success flag, not the nrok-adjusted
        // doneOk.
        _proto.CompleteTransactionItems(this, true, ((TransactionResponse)nr).GetResponseList(), nr, success, error);
        Log.Debug("ProtNms.FnCr * " + _proto.GetInstanceId() + " (SNmsCtx) MakeCb RECEIVE_TRN_ITEM w/ resp #" + nr.GetWorkQueueId().ToString());
        _proto.RaiseEvent(TransactionEvent.RECEIVE_TRN_ITEM, nr);
      }

      // These steps release WaitForResponse, stop the timer and give the protocol a pass over
      // received data. The dispose handler runs last, after all state here is final.
      _waitingResp = false;
      _aTimer.SetEnabled(false);
      _proto.ProcessReceivedData();
      _dlgContextDispose?.Invoke(this, _nmsReqId);
    }
  }
}
