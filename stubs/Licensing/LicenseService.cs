// Stand-in for the Perseus licensing client, which talks to a licence server that is not here.
// It always refuses: no licence is valid, registered or on trial, and a trial cannot be started.
using System;
using Rendario.Applications.Perseus.Licensing.Logging;

namespace Rendario.Applications.Perseus.Licensing
{
    public class LicenseService
    {
        private readonly ILogger logger;

        public LicenseService(ILogger logger)
        {
            this.logger = logger;
        }

        public bool IsTrialLicense => false;

        public bool IsExpired => false;

        public bool IsRegistered => false;

        public bool IsValid => false;

        public void StartTrialLicense()
        {
            const string refusal = "Trial license refused: no license server is available.";
            logger.Write(refusal, LogSeverity.Error, Category.Service, nameof(LicenseService));
            throw new InvalidOperationException(refusal);
        }
    }
}
