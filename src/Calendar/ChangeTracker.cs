/*
 * Tracks a ParameterRecord per NmsId, plus a list of ids whose record reports it is not in sync.
 * SetValue writes the model side and queues the id, and UpdateValue writes the device side. Ids
 * leave the list only through ClearChange, ClearChanges or RebuildChanges, each of which checks
 * IsInSync first. For an id not yet present, SetValue, UpdateValue and SetError only construct the
 * record (passing the value to the constructor where they have one) and return without setting a
 * field, recording an error or touching the change list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Core;

namespace Calendar
{
    public class ChangeTracker
    {
        private Dictionary<NmsId, ParameterRecord> _valueMap = new Dictionary<NmsId, ParameterRecord>();

        private List<NmsId> _changedValues = new List<NmsId>();

        private ReadOnlyCollection<NmsId> _roCV;

        public Dictionary<NmsId, ParameterRecord>.ValueCollection Values
        {
            get
            {
                return _valueMap.Values;
            }
        }

        public Dictionary<NmsId, ParameterRecord>.KeyCollection Keys
        {
            get
            {
                return _valueMap.Keys;
            }
        }

        /// <summary>
        /// Created once and wrapping the live list, so it reflects later additions and removals.
        /// </summary>
        public ReadOnlyCollection<NmsId> ChangedView
        {
            get
            {
                if (_roCV == null)
                {
                    _roCV = new ReadOnlyCollection<NmsId>(_changedValues);
                }

                return _roCV;
            }
        }

        /// <summary>
        /// Iterates over a copy because ClearChange removes items from the list, which would break
        /// an enumeration of the list itself.
        /// </summary>
        public void ClearChanges()
        {
            foreach (NmsId item in new List<NmsId>(_changedValues))
            {
                ClearChange(item);
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id; an id that is still out of sync stays
        /// listed.
        /// </summary>
        public void ClearChange(NmsId id)
        {
            if (_valueMap[id].IsInSync())
            {
                _changedValues.Remove(id);
            }
        }

        public ParameterRecord GetValue(NmsId id)
        {
            return _valueMap[id];
        }

        public bool TryGetValue(NmsId id, out ParameterRecord record)
        {
            return _valueMap.TryGetValue(id, out record);
        }

        /// <summary>
        /// The Contains check keeps each id listed once; a value that brings the record back in
        /// sync does not remove the id here.
        /// </summary>
        public void SetValue(NmsId id, ParameterValue value)
        {
            if (EnsureEntry(id, value))
            {
                _valueMap[id].ModelValue = value;
                if (!_valueMap[id].IsInSync() && !_changedValues.Contains(id))
                {
                    _changedValues.Add(id);
                }
            }
        }

        /// <summary>
        /// Recomputes the whole list from the records, in dictionary key order.
        /// </summary>
        public void RebuildChanges()
        {
            _changedValues.Clear();
            foreach (NmsId key in _valueMap.Keys)
            {
                if (!_valueMap[key].IsInSync())
                {
                    _changedValues.Add(key);
                }
            }
        }

        private bool EnsureEntry(NmsId id)
        {
            bool exists = _valueMap.ContainsKey(id);
            if (!exists)
            {
                _valueMap[id] = new ParameterRecord(id);
            }

            return exists;
        }

        private bool EnsureEntry(NmsId id, ParameterValue value)
        {
            bool exists = _valueMap.ContainsKey(id);
            if (!exists)
            {
                _valueMap[id] = new ParameterRecord(id, value);
            }

            return exists;
        }

        public bool HasKey(NmsId id)
        {
            return _valueMap.ContainsKey(id);
        }

        public void UpdateValue(NmsId id, ParameterValue value)
        {
            if (EnsureEntry(id, value))
            {
                _valueMap[id].DeviceValue = value;
            }
        }

        public void SetError(NmsId id, ProtocolHelper.ErrorCode error)
        {
            if (EnsureEntry(id))
            {
                _valueMap[id].SetError(error);
            }
        }

        public void PrintAll()
        {
            foreach (NmsId key in _valueMap.Keys)
            {
                Console.WriteLine(key.FormatDotted() + " : " + _valueMap[key].DeviceValue.ToDisplayString());
            }
        }
    }
}
