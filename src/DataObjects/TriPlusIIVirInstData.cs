using System.Collections.Concurrent;
using System.Collections.Generic;

using Brimerel.GCMS.Xcalibur;

namespace Brimerel.TriPlusII.DataObjects
{
    #region TriPlusIIVirInstData

    /// <summary>
    /// The virtual instrument as the data system sees it: its status, versions and current run.
    /// </summary>
    public class TriPlusIIVirInstData
    {
        public VirInstStatus eStatus = VirInstStatus.NotAvailable;
        public string StatusMessage = "";
        public TriPlusIIVersionData Version = new TriPlusIIVersionData();
        public TriPlusIISampleInfo SampleInfo = new TriPlusIISampleInfo();
    }

    public class TriPlusIIVersionData
    {
        public string FWVersion = "";
        public string HWVersion = "";
    }

    #endregion

    #region TriPlusIISampleInfo

    /// <summary>
    /// The bookkeeping of the current run. Reset clears it all but SampleResultData, which is read
    /// after the run has been reset. Only some starts clear it: StartRunWithVials and StartSequence
    /// when barcode reads are on, and StartOfflineRun when it has no method parameters and asks for
    /// a result for a vial.
    /// </summary>
    public class TriPlusIISampleInfo
    {
        public SampleDef SampleDef;
        public bool IsRunningXcaliburSequence;
        public bool IsNotInSequenceRun;
        public bool IsExclusive;
        public bool IsMHEMethod;
        public bool IsOfflineCommand;
        public bool IsRunOfflineForXcaliburSequence;
        public bool IsHasErrorInSequenceRun;
        public bool IsPreviousSampleInjected;
        public bool IsPreviousSampleDone;
        public bool IsRunningBatch;
        public int Repetition;
        public int CurrentSampleIndexInChromcardSequence;
        public string LastRunError;
        public string ErrorMessage;
        public string BarcodeScriptName;
        public IDictionary<string, DataValue> BarcodeMethodParameters;
        public IDictionary<string, DataValue> BarcodeSampleParameters;
        public string BarcodeMethodScript;

        /// <summary>
        /// The driver's thread writes this under the manager's lock.
        /// </summary>
        public IDictionary<string, SampleInfoValue> SampleInfoValueDic;
        public List<string> DoneSampleIDs;
        public SampleResultData SampleResultData = new SampleResultData();

        public TriPlusIISampleInfo()
        {
            Reset();
        }

        public void Reset()
        {
            SampleDef = new SampleDef();
            IsRunningXcaliburSequence = false;
            IsNotInSequenceRun = false;
            IsExclusive = false;
            IsMHEMethod = false;
            IsOfflineCommand = false;
            IsRunOfflineForXcaliburSequence = false;
            IsHasErrorInSequenceRun = false;
            IsPreviousSampleInjected = false;
            IsPreviousSampleDone = false;
            IsRunningBatch = false;
            Repetition = 1;
            CurrentSampleIndexInChromcardSequence = 0;
            LastRunError = "";
            ErrorMessage = "";
            BarcodeScriptName = "";
            BarcodeMethodParameters = new Dictionary<string, DataValue>();
            BarcodeSampleParameters = new Dictionary<string, DataValue>();
            BarcodeMethodScript = "";
            SampleInfoValueDic = new ConcurrentDictionary<string, SampleInfoValue>();
            DoneSampleIDs = new List<string>();
        }
    }

    #endregion
}
