// Stand-in for the application's test model (tests, samples, procedures held by a test) and the calibration summary contracts.
using System;
using System.Collections.Generic;

namespace CalroVex.MercuryCommonTestService
{
    public interface ITest { }
}

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalibrationSummaryBase { }
}
