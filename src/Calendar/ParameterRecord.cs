using System;
using System.IO;

using Core;
using Commands;

namespace Calendar
{
    /// <summary>
    /// Class to store device`s refrence value and current  model`s value.
    /// </summary>
    public class ParameterRecord
    {
        #region -Privates-
        NmsId _id;

        ParameterValue _modelVal;
        DateTime _modelValueTime;

        ParameterValue _devVal;
        DateTime _deviceValueTime;

        Boolean _error;
        ProtocolHelper.ErrorCode _errorCode;
        #endregion

        #region -Constructors-

        public ParameterRecord(NmsId id, ParameterValue val)
        {
            _id = id;
            // At first the model value and the device value are the same object, so the pair reads
            // as in sync.
            _modelVal = _devVal = val;
            _deviceValueTime = _modelValueTime = System.DateTime.Now;
            _error = false;
        }

        public ParameterRecord(NmsId id)
        {
            _id = id;
            // With no value given, both sides start as an empty string.
            _devVal = _modelVal = new StringParameter(null, id.FormatDotted(), String.Empty);
            _deviceValueTime = _modelValueTime = System.DateTime.Now;
            _error = false;
        }

        #endregion

        private Boolean isEqual(Byte[] first, Byte[] second)
        {
            Boolean equal = first.Length == second.Length;

            // The loop stops at the first mismatch; arrays of different lengths are never equal.
            for (int i = 0; equal && (i < first.Length); equal = first[i] == second[i], i++)
            {
                ;
            }

            return equal;
        }

        /// <summary>
        /// Checks if the Device value and model value matches.
        /// </summary>
        /// <returns>True if values match.</returns>
        private Boolean isEqual()
        {
            // The values are compared by their raw bytes and not by their text.
            return isEqual(_devVal.ToBytes(), _modelVal.ToBytes());
        }

        /// <summary>
        /// Gets or sets the model value.
        /// </summary>
        public ParameterValue ModelValue
        {
            get
            {
                return _modelVal;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException();
                }

                _modelVal = value;
                // Setting the model value does not clear the error flag; only a new device value
                // does that.
                _modelValueTime = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Gets the Information associated for the access to the device and given value.
        /// </summary>
        public NmsId Id
        {
            get
            {
                return _id;
            }
        }

        /// <summary>
        /// Gets the time requested value was put in place in the model.
        /// </summary>
        public DateTime ModelValueTime
        {
            get
            {
                return _modelValueTime;
            }
        }

        /// <summary>
        /// Gets or sets the device`s value.
        /// </summary>
        public ParameterValue DeviceValue
        {
            get
            {
                return _devVal;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentException();
                }

                _devVal = value;
                // A fresh device value clears any earlier error.
                _error = false;
                _deviceValueTime = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Gets the time of the last device value refresh.
        /// </summary>
        public DateTime DeviceValueTime
        {
            get
            {
                return _deviceValueTime;
            }
        }

        /// <summary>
        /// Gets the state of the device parameter`s error state.
        /// </summary>
        public Boolean HasError
        {
            get
            {
                return _error;
            }
        }

        /// <summary>
        /// Gets whether the device value matches the model value.
        /// </summary>
        public Boolean IsInSync
        {
            get
            {
                return isEqual();
            }
        }

        /// <summary>
        /// Sets the device error code.
        /// </summary>
        public void SetError(ProtocolHelper.ErrorCode code)
        {
            _errorCode = code;
            _error = true;
        }

        /// <summary>
        /// Gets the device error code.
        /// </summary>
        public ProtocolHelper.ErrorCode ErrorCode
        {
            get
            {
                return _errorCode;
            }
        }
    }

    public static class ParameterExporter
    {        
        public static void ExportParameters(String file, ChangeTracker vm, NmsRegistry model)
        {
            using (StreamWriter fs = new StreamWriter(file))
            {
                foreach (NmsId key in vm.Keys)
                {
                    ParameterRecord dval = vm.GetValue(key);
                    NmsDescriptor descriptor = model.GetById(key);

                    // Writes one tab-separated line per value: description, dotted id and model
                    // value text.
                    fs.WriteLine(descriptor.Description + "\t" + key.FormatDotted() + "\t" + dval.ModelValue.ToDisplayString());
                }
            }
        }
    }
}
