/*
 * Holds a run's entries in one list in queue order. Both Add overloads append by calling Insert at
 * Count, so every entry is built in one place. The vial and sequence-row lists are taken in list
 * order, so index i in them matches entry i. Once the driver returns job IDs, AddSampleRange pairs
 * them with entries by position; until then SampleID stays empty.
 */
using System.Collections.Generic;
using System.Linq;

using Brimerel.GCMS.Xcalibur;
using Ctc.Palplus.Integration.Driver;

namespace Brimerel.TriPlusII.DataObjects
{
    #region SampleDef

    /// <summary>
    /// The entries of a run in queue order: samples and commands such as barcode reads.
    /// </summary>
    public class SampleDef
    {
        public List<SampleValue> SampleValueList = new List<SampleValue>();

        public int Count
        {
            get
            {
                return SampleValueList.Count;
            }
        }

        public void RemoveAt(int index)
        {
            SampleValueList.RemoveAt(index);
        }

        public void Add(int sequenceRow, string vial, string scriptName, string displayName, IDictionary<string, DataValue> methodParameters, bool isSampleType, bool isHasSampleIndexParameter, bool isMonitorResult)
        {
            // Passes null as the sample parameter collection.
            Add(sequenceRow, vial, scriptName, displayName, methodParameters, null, isSampleType, isHasSampleIndexParameter, isMonitorResult);
        }

        public void Add(int sequenceRow, string vial, string scriptName, string displayName, IDictionary<string, DataValue> methodParameters, ParameterCollection sampleParameters, bool isSampleType, bool isHasSampleIndexParameter, bool isMonitorResult)
        {
            Insert(SampleValueList.Count, sequenceRow, vial, scriptName, displayName, methodParameters, sampleParameters, isSampleType, isHasSampleIndexParameter, isMonitorResult);
        }

        /// <summary>
        /// index follows List.Insert: 0 to Count inclusive, otherwise an
        /// ArgumentOutOfRangeException; entries from index onward move back one place.
        /// </summary>
        public void Insert(int index, int sequenceRow, string vial, string scriptName, string displayName, IDictionary<string, DataValue> methodParameters, ParameterCollection sampleParameters, bool isSampleType, bool isHasSampleIndexParameter, bool isMonitorResult)
        {
            SampleValue sampleValue = new SampleValue();
            sampleValue.SequenceRow = sequenceRow;
            sampleValue.VialID = vial;
            sampleValue.ScriptName = scriptName;
            sampleValue.DisplayName = displayName;
            // The dictionary reference is stored, so later changes by the caller show up in this
            // entry.
            sampleValue.MethodParameters = methodParameters;
            sampleValue.SampleParameterCollection = sampleParameters;
            sampleValue.IsSampleType = isSampleType;
            sampleValue.IsHasSampleIndexParameter = isHasSampleIndexParameter;
            sampleValue.IsMonitorResult = isMonitorResult;
            SampleValueList.Insert(index, sampleValue);
        }

        public List<string> GetVialIDList()
        {
            return SampleValueList.Select(s => s.VialID).ToList();
        }

        public List<int> GetVialSequenceRowList()
        {
            return SampleValueList.Select(s => s.SequenceRow).ToList();
        }

        /// <summary>
        /// Entry i gets the i-th job ID.
        /// </summary>
        public void AddSampleRange(IEnumerable<string> jobIds)
        {
            // Extra job IDs are skipped, and with fewer IDs the trailing entries keep their
            // SampleID; for example, 3 entries and IDs a, b, c, d give a, b, c, and d is dropped.
            int i = 0;
            foreach (string jobId in jobIds)
            {
                if (i < SampleValueList.Count)
                {
                    SampleValueList[i].SampleID = jobId;
                }
                i++;
            }
        }
    }

    #endregion

    #region SampleValue

    public class SampleValue
    {
        /// <summary>
        /// The driver's job ID, known once the run is started.
        /// </summary>
        public string SampleID = "";
        public int SequenceRow;
        public string VialID;
        public string ScriptName;
        public string DisplayName;
        public IDictionary<string, DataValue> MethodParameters;
        public ParameterCollection SampleParameterCollection;
        public bool IsSampleType;
        public bool IsHasSampleIndexParameter;
        public bool IsMonitorResult;
    }

    #endregion
}
