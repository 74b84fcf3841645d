using System;

namespace Brimerel.GCMS.Xcalibur
{
    #region Data values

    /// <summary>
    /// One method or sample parameter as the data system hands it in. A reference type holds the
    /// module address text in Value.
    /// </summary>
    public class DataValue
    {
        public object Value { get; set; }
        public string Unit { get; set; }
        public bool IsReferenceType { get; set; }
    }

    public delegate void DataEventHandler(object sender, DataEventArgs e);

    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(string text, DateTime timestamp)
        {
            Text = text;
            Timestamp = timestamp;
        }

        public string Text { get; private set; }
        public DateTime Timestamp { get; private set; }
    }

    #endregion

    #region Status

    public enum VirInstStatus
    {
        NotAvailable,
        NotControlled,
        Ready,
        NeedToStopData,
        Preparing,
        ExecutingRun,
        WaitingForDataStop,
        PostRun,
        ExecutingOfflineRun
    }

    public enum VirInstStatus2
    {
        Stop,
        NotControlled,
        DataStop,
        Unknow
    }

    #endregion
}
