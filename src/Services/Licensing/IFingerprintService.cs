/*
 * Declares a contract that returns a fingerprint string and hardware details as string key-value
 * pairs.
 */
using System.Collections.Generic;

namespace IgraphMcp.Services.Licensing
{
    public interface IFingerprintService
    {
        string GetFingerprint();
        Dictionary<string, string> GetHardwareInfo();
    }
}
