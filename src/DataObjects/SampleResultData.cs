using System.Collections.Generic;
using System.Linq;

namespace Brimerel.TriPlusII.DataObjects
{
    #region SampleResultData

    /// <summary>
    /// Result slots keyed by job ID (or by vial), each filled once its result has arrived.
    /// </summary>
    public class SampleResultData
    {
        public IDictionary<string, SampleResultInfo> SampleResultDic = new Dictionary<string, SampleResultInfo>();

        /// <summary>
        /// Opens a slot. A second Add of one key replaces it.
        /// </summary>
        public void Add(string key, string vial, object value)
        {
            SampleResultInfo info = new SampleResultInfo();
            info.VialID = vial;
            info.Data = value;
            SampleResultDic[key] = info;
        }

        public void Update(string key, object value)
        {
            SampleResultDic[key].Data = value;
            SampleResultDic[key].IsHasResult = true;
        }

        public bool IsExist(string key)
        {
            return SampleResultDic.ContainsKey(key);
        }

        public SampleResultInfo Get(string key)
        {
            return SampleResultDic[key];
        }

        public bool IsHasResult(string vial)
        {
            return GetByVial(vial) != null;
        }

        /// <summary>
        /// The first slot of the vial whose result has arrived, or null.
        /// </summary>
        public SampleResultInfo GetByVial(string vial)
        {
            return SampleResultDic.Values.FirstOrDefault(info => info.IsHasResult && info.VialID == vial);
        }

        public void Clear()
        {
            SampleResultDic.Clear();
        }
    }

    #endregion

    #region SampleResultInfo

    public class SampleResultInfo
    {
        public string VialID = "";
        public object Data = "";
        public bool IsHasResult;
    }

    #endregion
}
