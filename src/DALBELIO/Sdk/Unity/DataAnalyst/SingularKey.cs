/*
 * Holds a key and secret that only serialization can fill, since no constructor or setter assigns
 * them. IsKeyAvailable reports whether both are present.
 */
using UnityEngine;

namespace DALBELIO.Sdk.Unity.DataAnalyst
{
    public class SingularKey
    {
        public string APIKey { get { return apiKey; } }
        public string APISecret { get { return apiSecret; } }

        [SerializeField] private string apiKey;
        [SerializeField] private string apiSecret;

        public bool IsKeyAvailable()
        {
            return !string.IsNullOrEmpty(apiKey) && !string.IsNullOrEmpty(apiSecret);
        }
    }
}
