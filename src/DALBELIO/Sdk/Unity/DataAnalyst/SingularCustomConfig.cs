/*
 * Immutable four-string config. Its private fields carry SerializeField, so Unity serialization
 * includes them while callers can only read them through the getters.
 */
using UnityEngine;

namespace DALBELIO.Sdk.Unity.DataAnalyst
{
    [System.Serializable]
    public class SingularCustomConfig
    {
        public string P { get { return p; } }
        public string ANDI { get { return andi; } }
        public string AIFA { get { return aifa; } }
        public string ASID { get { return asid; } }

        [SerializeField] private string p;
        [SerializeField] private string andi;
        [SerializeField] private string aifa;
        [SerializeField] private string asid;
    
        #region [Constructor]
        /// <summary>
        /// The os argument is stored as p and read back through P.
        /// </summary>
        public SingularCustomConfig(string os, string andi, string aifa, string asid)
        {
            this.p = os;
            this.andi = andi;
            this.aifa = aifa;
            this.asid = asid;
        }
        #endregion
    }
}
