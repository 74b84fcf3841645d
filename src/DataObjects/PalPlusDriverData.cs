/*
 * Holds the driver's state, which starts as Stopped, and four string-keyed maps: the last reported
 * state and the definition of each job, with samples and commands kept in separate maps. Reset
 * empties the four maps but leaves Status as it is.
 */
using System.Collections.Generic;

using Ctc.Palplus.Integration.Driver;
using Ctc.Palplus.Integration.Driver.Scheduled;

namespace Brimerel.TriPlusII.DataObjects
{
    #region PalPlusDriverData

    /// <summary>
    /// The driver's status and the jobs the manager follows, samples and commands apart.
    /// </summary>
    public class PalPlusDriverData
    {
        public PalPlusDriverState Status = PalPlusDriverState.Stopped;
        public IDictionary<string, SampleInfoValue> SampleInfos = new Dictionary<string, SampleInfoValue>();
        public IDictionary<string, SampleInfoValue> CommandInfos = new Dictionary<string, SampleInfoValue>();
        public IDictionary<string, SampleValue> SampleDefs = new Dictionary<string, SampleValue>();
        public IDictionary<string, SampleValue> CommandDefs = new Dictionary<string, SampleValue>();

        /// <summary>
        /// Status is not touched here, so a Reset while running keeps the driver's last known
        /// state.
        /// </summary>
        public void Reset()
        {
            SampleInfos.Clear();
            CommandInfos.Clear();
            SampleDefs.Clear();
            CommandDefs.Clear();
        }
    }

    #endregion

    #region SampleInfoValue

    /// <summary>
    /// The last state the driver reported for one job.
    /// </summary>
    public class SampleInfoValue
    {
        /// <summary>
        /// HasCompleted and HasError are separate flags, so a job can be completed and still carry
        /// an error with ErrorMessage.
        /// </summary>
        public bool HasCompleted;
        public bool HasError;
        public JobState SampleState;
        public string ErrorMessage;
        public object Result;
        public string ExecutionLog;
        public PalPlusSampleResult ResultState;
    }

    #endregion
}
