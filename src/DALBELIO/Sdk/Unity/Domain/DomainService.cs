using UnityEngine;

namespace DALBELIO.Sdk.Unity.Domain
{
    /// <summary>
    /// GALDAVIA's domain check (saved domains, the bundled domain config "drarivo_domain_conf" and
    /// its config URLs, readiness probes), built from DALBELIO's Config: both Configs serialize as
    /// the same {merchantId, serviceId, environment}.
    /// </summary>
    public class DomainService : GALDAVIA.Sdk.Unity.Domain.DomainService
    {
        public DomainService(Config config, MonoBehaviour monoBehaviour)
            : base(JsonUtility.FromJson<GALDAVIA.Sdk.Unity.Config>(JsonUtility.ToJson(config)), monoBehaviour)
        {
        }
    }
}
