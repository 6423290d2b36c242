using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZeroDrag.Licensing
{
    public sealed class LicenseClient
    {
        public LicenseInfo Current => throw new NotImplementedException();
        public bool IsValid => throw new NotImplementedException();
        public Task<ActivationResult> ActivateAsync(string key) => throw new NotImplementedException();
    }
}
