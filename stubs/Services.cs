// Stand-ins for the host application services (execution, test, calibration, signals, units, notification, application, history, scheduling).
using System;
using System.Collections.Generic;

namespace CalroVex.MercuryCommonApplicationService
{
    public enum ApplicationUserLevel { Operator }
    public interface IApplicationServiceTriosPluginDelegate { }
}

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalibrationService { }
    public interface ICalibrationServiceTriosPluginDelegate { }
}

namespace CalroVex.MercuryCommonExecutionService
{
    public interface IExecutionService { }
    public interface IExecutionServiceErrorDelegate { }
    public interface IExecutionServiceInstrumentDelegate { }
    public interface IMercuryFile { }
    public enum RunState { }
}

namespace CalroVex.MercuryCommonHistoryService
{
    public enum Actions { }
}

namespace CalroVex.MercuryCommonNotificationService
{
    public interface INotificationService { }
}

namespace CalroVex.MercuryCommonSchedulingService
{
    public interface ISchedulingService { }
}

namespace CalroVex.MercuryCommonSignalsService
{
    public interface ISignalsService { }
}

namespace CalroVex.MercuryCommonTestService
{
    public interface ITestService { }
    public interface ITestServiceTriosPluginDelegate { }
    public enum MercuryTestStatus { }
}

namespace CalroVex.MercuryCommonTestService.Procedures
{
    public interface ISegment { }
}

namespace CalroVex.MercuryCommonUnitsService
{
    public interface IUnitsService { }
    public enum TimeUnits { }
}

namespace CalroVex.PublicInterfaces.Mercury.MercuryCommonNotificationService
{
    public enum NotificationLevel { }
}

namespace CalroVex.MercuryCommonApplicationService
{
    public interface IApplicationService { }
}

namespace CalroVex.MercuryCommonHistoryService
{
    public interface IHistoryService { }
}
