/*
 * Plain fields for one license outcome, with no behaviour of its own.
 */
namespace ZalbeRio
{
    internal class LicenseResult
    {
        public bool Ok;
        public bool Revoked;
        public bool NetworkError;
        public string ActivationId;
        public string Error;
    }
}
